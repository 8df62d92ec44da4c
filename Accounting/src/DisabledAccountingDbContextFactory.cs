/*
 * Implements the Accounting context factory but refuses every CreateDbContext call by throwing
 * InvalidOperationException.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Accounting.Data;

namespace Accounting;

public sealed class DisabledAccountingDbContextFactory : IDbContextFactory<AccountingDbContext>
{
    public AccountingDbContext CreateDbContext() =>
        throw new InvalidOperationException("The Accounting module is switched off (Features:Accounting).");
}
