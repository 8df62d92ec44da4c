/*
 * Immutable account-head record carrying group and cash/bank details, with computed properties
 * deriving display names and a dotted legacy number from those fields.
 */
using Accounting.Models;

namespace Accounting.Reports;

// اطلاعات یک هد/حساب لازم برای گزارش ها.
public sealed record HeadInfo(
    int Id,
    string Code,
    string Name,
    int GroupId,
    string GroupCode,
    string GroupName,
    int? GroupLegacyNo,
    AccountType Type,
    CashBankKind Kind,
    int? LegacyGroupNo,
    int? LegacySubNo,
    bool IsActive,
    string BankName,
    string AccountNumber)
{
    public bool IsCash => Kind == CashBankKind.Cash;
    public bool IsBank => Kind == CashBankKind.Bank;
    public bool IsCashOrBank => Kind != CashBankKind.None;
    public string FullName => GroupLegacyNo is null ? Name : $"{GroupName} - {Name}";
    /// <summary>
    /// Example: group 4 with sub 2 gives "4.2"; sub null or 0 gives "4"; a null group gives null.
    /// </summary>
    public string? LegacyNo => LegacyGroupNo is null ? null : LegacySubNo is > 0 ? $"{LegacyGroupNo}.{LegacySubNo}" : LegacyGroupNo.ToString();
    public string Display => $"{Code} - {Name}";
}
