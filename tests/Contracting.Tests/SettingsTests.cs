/*
 * Tests for the company profile and the day-end settings. They cover how the seed profile gives
 * way to client defaults or to a tenant's name, how a posted day refuses saves to its receipts and
 * expenses, and how the day-end account heads are stored. Services come from the office's
 * dependency-injection container or are built on its context factory, and each test reads back
 * through fresh contexts.
 */
using Best.Core.Tenancy;
using Contracting.Data;
using Contracting.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Contracting.Tests;

public class SettingsTests
{
    [Fact]
    public async Task Company_settings_replace_the_seed_once_and_never_the_firm_s_own_details()
    {
        await using var office = await Office.OpenAsync();
        using var scope = office.Services.CreateScope();
        var store = scope.ServiceProvider.GetRequiredService<ITenantCompanyStore>();
        // Before any profile is saved, the store hands back an empty GST number.
        Assert.Equal(string.Empty, (await store.LoadAsync("Anything")).Gstin);

        // Defaults with a name alone do not replace the seed; the next call, which also has a
        // GSTIN and a city, does.
        Assert.False(await CompanySettings.ApplyClientDefaultsAsync(office.Factory, new Dictionary<string, string> { ["name"] = "No address" }));
        Assert.True(await CompanySettings.ApplyClientDefaultsAsync(office.Factory,
            new Dictionary<string, string> { ["name"] = "Sri Builders", ["gstin"] = "33AABCS1234E1Z5", ["city"] = "Madurai" }));
        // Once the seed has been replaced, later defaults are turned down even when they carry new
        // fields.
        Assert.False(await CompanySettings.ApplyClientDefaultsAsync(office.Factory, new Dictionary<string, string> { ["name"] = "Other", ["phone"] = "0452 123456" }));

        var profile = await CompanySettings.GetAsync(office.Factory);
        // A GSTIN in the defaults marks the firm as GST-registered, and fields that were not given
        // stay empty.
        Assert.Equal(("Sri Builders", "Madurai", true, string.Empty), (profile.Name, profile.City, profile.IsGstRegistered, profile.BankAccountNumber));
        // Saving through the store trims the city and upper-cases the IFSC, and its name argument
        // does not rename the profile.
        await store.SaveAsync("Renamed", new TenantCompanyDetails { City = " Erode ", BankIfsc = "sbin0000001" });
        Assert.Equal(("Sri Builders", "Erode", "SBIN0000001"), ((await CompanySettings.GetAsync(office.Factory)).Name, (await store.LoadAsync("x")).City, (await store.LoadAsync("x")).BankIfsc));
    }

    [Theory]
    [InlineData("north", false, "North Branch")]
    [InlineData("taltanex", false, CompanySettings.SeedName)]
    [InlineData("north", true, CompanySettings.SeedName)]
    public async Task A_new_tenant_s_seed_profile_gives_way_to_its_own_name(string code, bool serverCopy, string name)
    {
        await using var office = await Office.OpenAsync();
        // IsServerCopy is static, so the finally resets it for other tests however the call ends.
        ServerCopyGuard.IsServerCopy = serverCopy;
        try { await CompanySettings.ClearSeedForTenantAsync(office.Factory, new TenantInfo(code, "North Branch")); }
        finally { ServerCopyGuard.IsServerCopy = false; }
        await using var context = office.Context();
        // Worked cases: tenant north takes its display name, taltanex keeps the seed, and on a
        // server copy north keeps the seed as well.
        Assert.Equal(name, (await context.CompanyProfiles.SingleAsync()).Name);
    }

    [Fact]
    public async Task A_posted_day_refuses_changes_to_its_receipts_and_expenses()
    {
        await using var office = await Office.OpenAsync();
        var project = await office.ProjectAsync();
        var day = new DateTime(2026, 4, 10);
        var receipt = await office.AddAsync(new Receipt { ProjectId = project.Id, Amount = 100, ReceiptDate = day }, ContractingSerials.ReceiptKey, ContractingSerials.ReceiptPrefix);
        await using var context = office.Context();
        // A DayEnd row for the date records that the day is posted.
        context.DayEnds.Add(new DayEnd { Date = day, YearName = "2026-2027", PostedUtc = DateTime.UtcNow });
        await context.SaveChangesAsync();
        var settings = office.Services.CreateScope().ServiceProvider.GetRequiredService<DayEndSettingsService>();
        // The time of day is ignored: 3 pm on the posted date counts as posted.
        Assert.True(await settings.IsPostedAsync(day.AddHours(15)));

        context.ProjectExpenses.Add(new ProjectExpense { ProjectId = project.Id, Amount = 5, Description = "Tea", ExpenseDate = day, SerialNumber = "EX0001" });
        // The refusal comes on save, and the message names the expense serial and the day.
        var added = await Assert.ThrowsAsync<DayEndLockedException>(() => context.SaveChangesAsync());
        Assert.StartsWith("Expense EX0001 cannot be saved: 10-Apr-2026 has been posted", added.Message);
        // Clearing the tracker drops the refused expense so that the next save does not try it
        // again.
        context.ChangeTracker.Clear();

        var tracked = await context.Receipts.SingleAsync(r => r.Id == receipt.Id);
        tracked.Remarks = "Cheque cleared";
        // A change that leaves the date alone, such as the remarks, still saves on a posted day.
        await context.SaveChangesAsync();
        tracked.ReceiptDate = day.AddDays(1);
        // Moving the receipt off the posted day is refused, through the synchronous save as well.
        Assert.Throws<DayEndLockedException>(() => context.SaveChanges());
        context.ChangeTracker.Clear();

        // Reopened, the day takes changes again.
        await context.DayEnds.ExecuteUpdateAsync(s => s.SetProperty(d => d.Status, DayEndStatus.Reopened));
        // ExecuteUpdateAsync writes Reopened straight to the table, and after that the receipt can
        // be deleted.
        context.Receipts.Remove(await context.Receipts.SingleAsync(r => r.Id == receipt.Id));
        await context.SaveChangesAsync();
    }

    [Fact]
    public async Task Day_end_heads_are_kept_in_one_row_and_each_needs_a_code()
    {
        await using var office = await Office.OpenAsync();
        var service = new DayEndSettingsService(office.Factory);
        Assert.Equal(DayEndSettings.DefaultCashCode, (await service.GetAsync()).CashHeadCode);

        // Padded codes are trimmed and a blank UPI code is allowed; the second save replaces the
        // first as a whole.
        await service.SaveAsync(new DayEndSettings { BankHeadCode = " 1201 ", UpiHeadCode = "  " }, "admin");
        await service.SaveAsync(new DayEndSettings { BankHeadCode = "1202" }, "admin");

        var saved = await service.GetAsync();
        // UPI and cheque both resolve to the bank head 1202, while cash keeps its default of 1101.
        Assert.Equal(("1202", "1202", "1101"), (saved.CashBankCodeFor(PaymentMethod.Upi), saved.CashBankCodeFor(PaymentMethod.Cheque), saved.CashBankCodeFor(PaymentMethod.Cash)));
        Assert.Equal(DayEndSettings.DefaultOtherCode, saved.ExpenseCodeFor(ExpenseCategory.Other));
        // A blank cash head is refused with an exception.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.SaveAsync(new DayEndSettings { CashHeadCode = " " }));
        await using var context = office.Context();
        // Two saves still leave a single settings row.
        Assert.Equal(1, await context.DayEndSettings.CountAsync());
    }
}
