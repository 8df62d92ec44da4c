using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Accounting.Data;
using Accounting.Models;
using Accounting.Services;
using Best.Components.Pages.AccountingModule;
using Best.Controls;
using Best.Core.Components.Pages;
using Best.Core.Entry;
using DevExpress.Blazor;
using HumanResource.Data;
using HumanResource.Models;
using HumanResource.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

namespace Best.Components.Pages.HumanResourceModule;

/// <summary>
/// HR > HR Settings: where the payroll goes in the books. Each department is charged to a cost centre
/// (blank = the GEN cost centre); the four ledger accounts take the journal's two sides. Both halves
/// of the mapping are kept by their CODE, not their id, so the settings carry over from one financial
/// year to the next without being re-made. An account that does
/// not yet exist in the open year's books under its code is created on first use rather than refused.
/// </summary>
public partial class HrSettingsPage : ComponentBase
{
    /// <summary>
    /// Code is the value bound to Department.CostCentreCode, and Text is only what is displayed. An
    /// empty Code is the General entry.
    /// </summary>
    private sealed record CentreOption(string Code, string Text);

    private bool loading = true;
    // Disabled when either involved module is off (HR itself or Accounting).
    private bool enabled;
    private HrSettings settings = new();
    private List<Department> departments = new();
    private List<AccountHeadOption> expenseHeads = new();
    private List<AccountHeadOption> liabilityHeads = new();
    private List<AccountHeadOption> incomeHeads = new();
    private List<CentreOption> centres = new();
    private bool noYear;
    private string? yearName;
    private bool busy;
    private bool focusedFirstField;
    private string? userName;

    [Inject] private IToastNotificationService Toasts { get; set; } = null!;
    [Inject] private IServiceProvider Services { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;

    [CascadingParameter]
    private Task<AuthenticationState>? AuthenticationStateTask { get; set; }

    protected override async Task OnInitializedAsync()
    {
        // A feature that is not registered counts as off, the same as one registered with Enabled
        // false.
        enabled = Services.GetService<HumanResource.HumanResourceFeature>() is { Enabled: true }
            && Services.GetService<Accounting.AccountingFeature>() is { Enabled: true };
        if (!enabled) return;

        if (AuthenticationStateTask is not null)
        {
            AuthenticationState state = await AuthenticationStateTask;
            userName = state.User.Identity?.Name;
        }

        settings = await Services.GetRequiredService<HrSettingsService>().GetAsync();

        IDbContextFactory<HumanResourceDbContext> factory = Services.GetRequiredService<IDbContextFactory<HumanResourceDbContext>>();
        await using (HumanResourceDbContext context = await factory.CreateDbContextAsync())
        {
            // These are untracked copies that the grid edits in place. SaveAsync reads the rows
            // again and copies only the mapping across.
            departments = await context.Departments.AsNoTracking().OrderBy(d => d.Name).ToListAsync();
        }

        // Cost centres and account heads live in the open year's books, so they are listed from there.
        // The general entry (empty code) is list position zero; a code in use but absent from the year
        // shows as it is, warned below.
        centres = [new CentreOption(string.Empty, "General (default)")];
        FinancialYear? open = await Services.GetRequiredService<IFinancialYearContext>().GetCurrentAsync();
        // With no open year the lists stay empty, but AddMissing below still adds each configured
        // code, so the combos show the saved values.
        if (open is null)
        {
            noYear = true;
        }
        else
        {
            yearName = open.Name;
            IDbContextFactory<AccountingDbContext> books = Services.GetRequiredService<IDbContextFactory<AccountingDbContext>>();
            await using AccountingDbContext book = await books.CreateDbContextAsync();
            List<CostCentre> all = await book.CostCentres.AsNoTracking()
                .Where(c => c.IsActive).OrderBy(c => c.Name).ToListAsync();
            foreach (CostCentre c in all)
            {
                // GEN is skipped because the empty-code entry already stands for General; listing
                // it too would give two choices for the same centre.
                if (!string.Equals(c.Code, "GEN", StringComparison.OrdinalIgnoreCase))
                {
                    centres.Add(new CentreOption(c.Code, c.Display));
                }
            }

            List<AccountHead> heads = await AccountHeadOptions.LoadActiveAsync(book);
            expenseHeads = AccountHeadOptions.OfType(heads, AccountType.Expense);
            liabilityHeads = AccountHeadOptions.OfType(heads, AccountType.Liability);
            incomeHeads = AccountHeadOptions.OfType(heads, AccountType.Income);
        }

        // A configured account not on this year's chart yet is created on first use; it is listed as such.
        AddMissing(expenseHeads, settings.SalaryExpenseHeadCode, "Salaries and Wages");
        AddMissing(liabilityHeads, settings.SalaryPayableHeadCode, "Salary Payable");
        AddMissing(liabilityHeads, settings.DeductionsPayableHeadCode, "Payroll Deductions Payable");
        AddMissing(incomeHeads, settings.CardFeeHeadCode, "ID Card Fee Recovery");

        // A department pointing at a cost centre code not in this year's books still shows and saves as it was,
        // with the option's text saying so.
        foreach (string code in departments.Select(d => d.CostCentreCode).Where(c => !string.IsNullOrWhiteSpace(c)).Distinct())
        {
            // The match ignores case, so a stored code that differs only in case from a listed
            // centre is not added a second time.
            if (!centres.Any(c => string.Equals(c.Code, code, StringComparison.OrdinalIgnoreCase)))
            {
                centres.Add(new CentreOption(code, $"{code} (not in this year's books)"));
            }
        }

        // Unmapped departments have no code; the editor needs an empty code to select the general entry.
        foreach (Department row in departments.Where(d => d.CostCentreCode is null))
        {
            // The combo matches on Code, so a null would select nothing. On save a blank code is
            // written back as null, so unmapped rows stay unmapped.
            row.CostCentreCode = string.Empty;
        }

        loading = false;
    }

    private static void AddMissing(List<AccountHeadOption> list, string code, string defaultName) =>
        AccountHeadOptions.AddMissing(list, code, c => $"{c} - {defaultName} (made on the first posting if missing)");

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            await JS.InvokeVoidAsync("formKeyboard.init", "hrSettings", ".hr-settings-save-btn", ".reset-btn");
        }

        // This runs on the first render after loading ends, not on the very first render. While
        // loading, only the skeleton is on the page and there is no field to focus.
        if (!loading && !focusedFirstField)
        {
            focusedFirstField = true;
            await JS.InvokeVoidAsync("formKeyboard.focusFirstField", "hrSettings", null);
        }
    }

    private async Task SaveAsync()
    {
        // This guards against a second click arriving before the disabled button has re-rendered.
        if (busy) return;
        busy = true;
        try
        {
            // The settings are saved before the departments, through a separate service and
            // context. If the department save then fails, the ledger account codes are already
            // stored.
            await Services.GetRequiredService<HrSettingsService>().SaveAsync(settings, userName);

            IDbContextFactory<HumanResourceDbContext> factory = Services.GetRequiredService<IDbContextFactory<HumanResourceDbContext>>();
            await using HumanResourceDbContext context = await factory.CreateDbContextAsync();
            // The department rows are read again and only their cost centre mapping is written.
            List<Department> current = await context.Departments.ToListAsync();
            foreach (Department row in current)
            {
                // A department added after this page loaded is not in the list, so its code comes
                // out null and it is saved as mapped to General.
                string? code = departments.FirstOrDefault(d => d.Id == row.Id)?.CostCentreCode;
                // Blank becomes null, meaning General. Anything else is trimmed so the stored code
                // matches by code in the books.
                row.CostCentreCode = string.IsNullOrWhiteSpace(code) ? null : code.Trim();
            }

            await context.SaveChangesAsync();
            Toasts.ShowToast(new ToastOptions { Text = "HR settings saved.", RenderStyle = ToastRenderStyle.Success, ShowCloseButton = true });
        }
        catch (Exception ex) when (ex is InvalidOperationException or DbUpdateException)
        {
            // Only these two exception types become a toast; any other exception propagates.
            // GetBaseException shows the innermost message, such as the database error under a
            // DbUpdateException.
            Toasts.ShowToast(new ToastOptions { Text = ex.GetBaseException().Message, RenderStyle = ToastRenderStyle.Danger, ShowCloseButton = true });
        }
        finally
        {
            busy = false;
        }
    }
}
