/*
 * Lets a user choose which account head code the Contracting day end posts each kind of money to,
 * and saves those codes. OnInitializedAsync first checks that the accounting feature and posting
 * service are present. It then loads the saved settings and copies the bank, UPI and cheque codes
 * into separate fields, and when a current financial year exists it fills the income, expense and
 * cash/bank lists from that year's active heads. BuildRenderTree binds one combo per head, either
 * to a settings property or to one of the separate fields, and SaveAsync copies those fields back
 * into the settings before saving. OnAfterRenderAsync wires keyboard handling once, then focuses
 * the first field once loading has ended.
 */
using System.Linq.Expressions;
using Accounting;
using Accounting.Data;
using Accounting.Models;
using Accounting.Services;
using Best.ContractingAccounting;
using Best.Controls;
using Best.Core.Components;
using Best.Core.Components.Layout;
using Best.Core.Components.Pages;
using Contracting.Data;
using Contracting.Models;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

namespace Best.Components.Pages.AccountingModule;

/// <summary>The account heads the day end posts to: the income head of the receipts, the expense
/// head of each category, and the <b>cash</b>/<b>bank</b>/<b>UPI</b>/<b>cheque</b> heads of each
/// payment mode. An income or expense head still at its <i>default code</i> gets its account created
/// by the first day end that needs it; codes are kept, not ids, so the settings ride on into every
/// financial year.</summary>
[Authorize(Policy = "PageAccess")]
[Route("/accounting/day-end-accounts")]
[DayEndAccounts.InteractiveNoPrerenderMode]
public class DayEndAccounts : ComponentBase
{
    [CascadingParameter]
    private Task<AuthenticationState>? AuthenticationStateTask { get; set; }
    [Inject]
    private IToastNotificationService Toasts { get; set; } = null!;
    [Inject]
    private IServiceProvider Services { get; set; } = null!;
    [Inject]
    private IJSRuntime JS { get; set; } = null!;
    /// <summary>
    /// Set the first time focus is moved, so later renders leave the user's focus alone.
    /// </summary>
    private bool focusedFirstField;
    /// <summary>
    /// Starts true so the form area shows a skeleton until OnInitializedAsync has filled the lists;
    /// only set false at the end of a successful load.
    /// </summary>
    private bool loading = true;
    /// <summary>
    /// Worked out before the first await in OnInitializedAsync, so the first render already knows
    /// whether to show the page or the not-found content.
    /// </summary>
    private bool enabled;
    /// <summary>
    /// True when there is no current financial year; the head lists then hold only the blank
    /// entries and any saved codes added by AddMissing.
    /// </summary>
    private bool noYear;
    /// <summary>
    /// Guards SaveAsync against a second click while a save is running, and disables the save
    /// button meanwhile.
    /// </summary>
    private bool busy;
    private string? yearName;
    /// <summary>
    /// Passed to the settings save; stays null when no authentication state cascades or the
    /// identity has no name.
    /// </summary>
    private string? userName;
    /// <summary>
    /// Replaced by the loaded settings in OnInitializedAsync; this instance only stands in until
    /// then.
    /// </summary>
    private DayEndSettings settings = new DayEndSettings();
    // the three bank-side cells, kept apart from the settings: a combo only takes from its list, so
    // the blank first entry of the bank, UPI and cheque rows is carried as an empty code here.
    private string bankCode = string.Empty;
    private string upiCode = string.Empty;
    private string chequeCode = string.Empty;
    // the books' own heads of the current year: income heads for the receipts, expense heads for the
    // categories, and the cash and bank heads for the payment modes.
    private List<AccountHeadOption> incomeHeads = [];
    private List<AccountHeadOption> expenseHeads = [];
    private List<AccountHeadOption> cashHeads = [];
    private List<AccountHeadOption> bankHeads = [];
    private List<AccountHeadOption> upiChequeHeads = [];

    /// <summary>
    /// Builds the tree by hand, so each sequence number must stay fixed for its call site; the two
    /// helpers open regions so their inner numbers can restart at zero.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A disabled page renders only the not-found content, with no title, header or form.
        if (!enabled)
        {
            builder.OpenComponent<NotFoundContent>(0);
            builder.CloseComponent();
            return;
        }
        builder.OpenComponent<PageTitle>(1);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(title => title.AddContent(3, "Day-End Accounts")));
        builder.CloseComponent();
        builder.OpenComponent<PageHeader>(4);
        builder.AddComponentParameter(5, "Title", "Day-End Accounts");
        builder.CloseComponent();

        // The id of this div is the container the keyboard and focus scripts in OnAfterRenderAsync
        // look up; it is closed after both the loading and loaded branches.
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "p-3");
        builder.AddAttribute(8, "id", "dayEndAccounts");
        builder.AddMarkupContent(9, "<p class=\"text-muted small mb-2\">\r\n        Where the Contracting day end puts each kind of money. Receipts are credited to an income account and debited to the cash or bank account of\r\n        their payment mode; expenses are debited to the account of their category (supplier payments to their own) and credited to cash or bank.\r\n        Accounts are kept by their CODE, so the same settings carry from one financial year to the next. An income or expense account still at its\r\n        default code is created in the books by the first day that needs it.\r\n    </p>");
        if (loading)
        {
            builder.OpenComponent<Skeleton>(10);
            builder.AddComponentParameter(11, "Kind", Skeleton.SkeletonKind.Form);
            builder.AddComponentParameter(12, "Count", 1);
            builder.CloseComponent();
        }
        else
        {
            if (noYear)
            {
                builder.AddMarkupContent(13, "<div class=\"alert alert-warning py-2\" id=\"dayEndAccountsNoYear\" role=\"alert\">\r\n                No financial year has been set up, so the accounts cannot be listed. A Super Admin creates one under Administration &gt; Financial Years;\r\n                you can still type the codes below.\r\n            </div>");
            }
            else if (yearName != null)
            {
                builder.OpenElement(14, "div");
                builder.AddAttribute(15, "class", "alert alert-info py-1 px-2 small");
                builder.AddAttribute(16, "id", "dayEndAccountsYear");
                builder.AddAttribute(17, "role", "status");
                builder.AddContent(18, "The lists below are those of the current financial year, ");
                builder.OpenElement(19, "strong");
                builder.AddContent(20, yearName);
                builder.CloseElement();
                builder.AddContent(21, ".");
                builder.CloseElement();
            }

            builder.AddMarkupContent(22, "<div class=\"fw-semibold mb-1\">Money in</div>");
            // Receipts are picked from income heads and allow typed input, so a code not yet in
            // the books can be entered.
            AddFormLayout(builder, 23, items =>
                AddHeadItem(items, 0, "Customer receipts (credited)", 6, incomeHeads, "dayEndReceiptsInput", true,
                    settings.ReceiptsHeadCode, v => settings.ReceiptsHeadCode = v, () => settings.ReceiptsHeadCode));

            builder.AddMarkupContent(24, "<div class=\"fw-semibold mt-3 mb-1\">Money out (debited)</div>");
            // The six expense categories all share the one expense list and all allow typed input.
            AddFormLayout(builder, 25, items =>
            {
                AddHeadItem(items, 0, "Labour", 4, expenseHeads, "dayEndLabourInput", true,
                    settings.LabourHeadCode, v => settings.LabourHeadCode = v, () => settings.LabourHeadCode);
                AddHeadItem(items, 1, "Transport", 4, expenseHeads, "dayEndTransportInput", true,
                    settings.TransportHeadCode, v => settings.TransportHeadCode = v, () => settings.TransportHeadCode);
                AddHeadItem(items, 2, "Loading / unloading", 4, expenseHeads, "dayEndLoadingInput", true,
                    settings.LoadingHeadCode, v => settings.LoadingHeadCode = v, () => settings.LoadingHeadCode);
                AddHeadItem(items, 3, "Material", 4, expenseHeads, "dayEndMaterialInput", true,
                    settings.MaterialHeadCode, v => settings.MaterialHeadCode = v, () => settings.MaterialHeadCode);
                AddHeadItem(items, 4, "Other", 4, expenseHeads, "dayEndOtherInput", true,
                    settings.OtherHeadCode, v => settings.OtherHeadCode = v, () => settings.OtherHeadCode);
                AddHeadItem(items, 5, "Supplier payments", 4, expenseHeads, "dayEndSupplierInput", true,
                    settings.SupplierPaymentsHeadCode, v => settings.SupplierPaymentsHeadCode = v, () => settings.SupplierPaymentsHeadCode);
            });

            builder.AddMarkupContent(26, "<div class=\"fw-semibold mt-3 mb-1\">Cash and bank, by payment mode</div>");
            // These four combos pass false for typed input, so only list entries can be chosen;
            // bank, UPI and cheque bind to the separate code fields, not to the settings.
            AddFormLayout(builder, 27, items =>
            {
                AddHeadItem(items, 0, "Cash", 3, cashHeads, "dayEndCashInput", false,
                    settings.CashHeadCode, v => settings.CashHeadCode = v, () => settings.CashHeadCode);
                AddHeadItem(items, 1, "Bank", 3, bankHeads, "dayEndBankInput", false,
                    bankCode, v => bankCode = v, () => bankCode);
                AddHeadItem(items, 2, "UPI", 3, upiChequeHeads, "dayEndUpiInput", false,
                    upiCode, v => upiCode = v, () => upiCode);
                AddHeadItem(items, 3, "Cheque", 3, upiChequeHeads, "dayEndChequeInput", false,
                    chequeCode, v => chequeCode = v, () => chequeCode);
            });

            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "mt-3 d-flex gap-2");
            builder.OpenComponent<DxButton>(30);
            builder.AddComponentParameter(31, "Text", "Save accounts");
            builder.AddComponentParameter(32, "CssClass", "day-end-accounts-save-btn");
            // The button is disabled while busy, and SaveAsync also returns early if a click gets
            // through.
            builder.AddComponentParameter(33, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
            builder.AddComponentParameter(34, "Enabled", !busy);
            builder.AddComponentParameter(35, "RenderStyle", ButtonRenderStyle.Primary);
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Wraps a DxFormLayout in a region at the given sequence, so every form layout can use the
    /// same inner numbers 0 to 3.
    /// </summary>
    private static void AddFormLayout(RenderTreeBuilder builder, int sequence, RenderFragment items)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<DxFormLayout>(0);
        builder.AddComponentParameter(1, "CssClass", "w-100 floating-form");
        builder.AddComponentParameter(2, "CaptionPosition", CaptionPosition.Vertical);
        builder.AddAttribute(3, "ChildContent", items);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Emits one form item holding an AccountHeadCombo; value, setValue and valueExpression are
    /// passed as Value, ValueChanged and ValueExpression, which together form a two-way binding.
    /// The callback is created on this component, so a change re-renders the page and the new value
    /// flows back in.
    /// </summary>
    private void AddHeadItem(RenderTreeBuilder builder, int sequence, string caption, int colSpan,
        List<AccountHeadOption> data, string inputId, bool allowUserInput,
        string value, Action<string> setValue, Expression<Func<string>> valueExpression)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<DxFormLayoutItem>(0);
        builder.AddComponentParameter(1, "Caption", caption);
        builder.AddComponentParameter(2, "ColSpanMd", colSpan);
        // The item's context argument is ignored; the fragment only renders the combo.
        builder.AddAttribute(3, "ChildContent", (RenderFragment<object>)(_ => combo =>
        {
            combo.OpenComponent<AccountHeadCombo>(4);
            combo.AddComponentParameter(5, "Data", (IEnumerable<AccountHeadOption>)data);
            combo.AddComponentParameter(6, "InputId", inputId);
            // The parameter is left out when false, so the combo keeps its own default.
            if (allowUserInput)
                combo.AddComponentParameter(7, "AllowUserInput", true);
            combo.AddComponentParameter(8, "Value", value);
            combo.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<string>(this, setValue));
            combo.AddComponentParameter(10, "ValueExpression", valueExpression);
            combo.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// The keyboard script is set up on the first render, but focus has to wait: the first render
    /// may still be showing the skeleton, so focus happens on the first render after loading is
    /// false.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender && enabled)
            await JS.InvokeVoidAsync("formKeyboard.init", "dayEndAccounts",
                ".day-end-accounts-save-btn", ".reset-btn");
        if (enabled && !loading && !focusedFirstField)
        {
            focusedFirstField = true;
            await JS.InvokeVoidAsync("formKeyboard.focusFirstField", "dayEndAccounts", null);
        }
    }

    protected override async Task OnInitializedAsync()
    {
        // GetService returns null for an unregistered service, so a missing feature or posting
        // service disables the page instead of throwing.
        enabled = Services.GetService<AccountingFeature>() is { Enabled: true }
            && Services.GetService<DayEndPostingService>() is not null;
        if (!enabled)
            return;
        if (AuthenticationStateTask is not null)
            userName = (await AuthenticationStateTask).User.Identity?.Name;
        // Unlike the checks above, this throws if the settings service is not registered.
        settings = await Services.GetRequiredService<DayEndSettingsService>().GetAsync();
        // A null saved code becomes the empty code, which matches the blank first entry of its
        // combo's list.
        bankCode = settings.BankHeadCode ?? string.Empty;
        upiCode = settings.UpiHeadCode ?? string.Empty;
        chequeCode = settings.ChequeHeadCode ?? string.Empty;
        // Stays empty when there is no financial year, so the cash list starts empty and the
        // bank-side lists start with only their blank entries.
        var cashBank = new List<AccountHeadOption>();
        var year = await Services.GetRequiredService<IFinancialYearContext>().GetCurrentAsync();
        if (year is null)
            noYear = true;
        else
        {
            yearName = year.Name;
            var factory = Services.GetRequiredService<IDbContextFactory<AccountingDbContext>>();
            // The books context lives only while the options are read; the lists built from them
            // outlive it.
            await using (var books = await factory.CreateDbContextAsync())
            {
                var options = await AccountHeadOptions.LoadActiveAsync(books);
                incomeHeads = AccountHeadOptions.OfType(options, AccountType.Income);
                expenseHeads = AccountHeadOptions.OfType(options, AccountType.Expense);
                cashBank = AccountHeadOptions.CashAndBank(options);
            }
        }
        // a cash head is picked from the cash and bank accounts; the bank, UPI and cheque cells also
        // take a blank first entry, which a combo keeps as an empty code, never a key.
        cashHeads = cashBank.ToList();
        // The blank entry is placed first, before the cash and bank heads; a bank code saved as
        // null loads as empty and so selects this entry.
        bankHeads = [new AccountHeadOption(string.Empty, "The only bank account in the books"), .. cashBank];
        upiChequeHeads = [new AccountHeadOption(string.Empty, "Same as Bank"), .. cashBank];
        // a saved code these lists do not carry yet is named so the combo does not show a blank cell.
        AddMissing(incomeHeads, settings.ReceiptsHeadCode);
        foreach (var code in new[] { settings.LabourHeadCode, settings.TransportHeadCode,
            settings.LoadingHeadCode, settings.MaterialHeadCode, settings.OtherHeadCode,
            settings.SupplierPaymentsHeadCode })
            AddMissing(expenseHeads, code);
        // Missing codes are added after the blank entries have been placed at the head of each
        // list.
        AddMissing(cashHeads, settings.CashHeadCode);
        AddMissing(bankHeads, bankCode);
        AddMissing(upiChequeHeads, upiCode);
        // UPI and cheque share one list, so both of their saved codes are checked against that
        // list.
        AddMissing(upiChequeHeads, chequeCode);
        // Cleared last, so the render that follows shows the completed lists.
        loading = false;
    }

    /// <summary>
    /// Labels a code the list lacks: when DefaultNameFor gives a name for it, the label reads code,
    /// dash, name and says it will be made on the first day end; otherwise it reads the code
    /// followed by "(not in this year's books)".
    /// </summary>
    private static void AddMissing(List<AccountHeadOption> list, string code)
        => AccountHeadOptions.AddMissing(list, code, c => Contracting.Models.DayEndSettings.DefaultNameFor(c) is { } name
            ? c + " - " + name + " (made on the first day end if missing)"
            : c + " (not in this year's books)");

    /// <summary>
    /// Copies the three bank-side fields into the settings, then saves them together with the user
    /// name and shows a success toast.
    /// </summary>
    private async Task SaveAsync()
    {
        if (busy)
            return;
        busy = true;
        try
        {
            // Empty codes are written as empty strings, not null.
            settings.BankHeadCode = bankCode;
            settings.UpiHeadCode = upiCode;
            settings.ChequeHeadCode = chequeCode;
            await Services.GetRequiredService<DayEndSettingsService>().SaveAsync(settings, userName);
            Toasts.ShowToast(new ToastOptions { Text = "Day-end accounts saved.",
                RenderStyle = ToastRenderStyle.Success, ShowCloseButton = true });
        }
        catch (Exception ex) when (ex is InvalidOperationException or DbUpdateException)
        {
            // Only these two exception types are shown, using the innermost exception's message;
            // any other exception leaves the method.
            Toasts.ShowToast(new ToastOptions { Text = ex.GetBaseException().Message,
                RenderStyle = ToastRenderStyle.Danger, ShowCloseButton = true });
        }
        finally
        {
            // Runs after both success and a handled failure, so the button is enabled again either
            // way.
            busy = false;
        }
    }

    /// <summary>
    /// The page's render mode comes from RenderModes.InteractiveNoPrerender through this attribute,
    /// which is applied to the class above.
    /// </summary>
    private sealed class InteractiveNoPrerenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
    }
}
