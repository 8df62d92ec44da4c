using Accounting.Models;

namespace Accounting.Services;

/// <summary>
/// An account under a module with the amount posted to it, read as income or as direct or indirect expense.
/// </summary>
public sealed record ModuleAccountRow(VoucherSource Module, string Code, string Account,
    AccountType Type, bool Direct, decimal Amount)
{
    public string ModuleName => Budgets.ModuleName(Module);
    /// <summary>
    /// Income is never split by Direct; the flag only separates direct from indirect expense.
    /// </summary>
    public string Kind => Type == AccountType.Income ? "Income"
        : (Direct ? "Direct expense" : "Indirect expense");
}
