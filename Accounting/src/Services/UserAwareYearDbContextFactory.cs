using Accounting.Data;
using Microsoft.EntityFrameworkCore;

namespace Accounting.Services;

/// <summary>Opens the context for the current year (<see cref="IFinancialYearContext"/>) and, when a
/// user service is present, wires in the signed-in user's name.</summary>
public sealed class UserAwareYearDbContextFactory : IDbContextFactory<AccountingDbContext>
{
    private readonly IFinancialYearContext _years;
    private readonly IAccountingUser? _user;

    public UserAwareYearDbContextFactory(IFinancialYearContext years, IAccountingUser? user = null)
    {
        _years = years;
        _user = user;
    }

    /// <summary>
    /// Blocks on the async path inside the year context.
    /// </summary>
    public AccountingDbContext CreateDbContext() => Wire(_years.CreateDbContext());

    public async Task<AccountingDbContext> CreateDbContextAsync(CancellationToken cancellationToken = default)
    {
        AccountingDbContext context = await _years.CreateDbContextAsync(cancellationToken);
        return Wire(context);
    }

    /// <summary>
    /// The provider is a delegate, so each save reads the user name of that moment, not the name
    /// when the context was opened.
    /// </summary>
    private AccountingDbContext Wire(AccountingDbContext context)
    {
        if (_user is not null)
            context.UserNameProvider = () => _user.UserName;
        return context;
    }
}
