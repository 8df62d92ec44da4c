/*
 * Renders one accounting report, picked by Kind, as an options form above a viewer pane that shows
 * a DevExpress XtraReport built on demand. OnInitializedAsync loads the financial years and passes
 * one to SelectYearAsync. That method sets the date range and reloads cost centres and account
 * heads from that year's own books. ShowAsync then loads BookData for the year, reads the company
 * profile and the user's brand colour, and hands an AcctReportRequest to AccountingReportFactory.
 * Every piece of form state lives in fields that the hand-written render methods read, and busy,
 * problem, noYears and report decide what each pane shows.
 */
using System.Linq.Expressions;
using System.Security.Claims;

using Accounting;
using Accounting.Data;
using Accounting.Models;
using Accounting.Reports;
using Accounting.Services;

using Best.AcctReports;
using Best.Controls;

using Contracting.Data;
using Contracting.Models;

using DevExpress.Blazor;

using DevExpress.Blazor.Reporting;
using DevExpress.XtraReports.UI;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

namespace Best.Components.Pages.AccountingModule
{
    /// <summary>
    /// The accounting reports - Day Book, General Ledger, Bank Ledger, Trial Balance, Receipts and
    /// Payments, Bank Balances, Account Head List and Deficit Days. Choose the financial year (and the
    /// period or day), press Show report, and the viewer below shows the report, paged and printable,
    /// with its own print, PDF, Excel and Word buttons.
    /// </summary>
    public class AccountingReportPage : ComponentBase
    {
        /// <summary>
        /// A non-breaking space, used as the caption of the cash-and-bank check box item so that
        /// item gets no visible caption text.
        /// </summary>
        private const string NoCaption = "\u00A0";

        /// <summary>
        /// Selects the report. Title, Blurb, RootId and which option controls appear all follow
        /// from it.
        /// </summary>
        [Parameter, EditorRequired]
        public AcctReportKind Kind { get; set; }

        /// <summary>
        /// Read only in ShowAsync, to find the user whose brand colour goes on the report; when no
        /// state cascades, a null principal is passed on.
        /// </summary>
        [CascadingParameter]
        private Task<AuthenticationState>? AuthenticationStateTask { get; set; }

        
        /// <summary>
        /// Enum name appended, e.g. "acctReportDayBook", so each report kind gets its own root id
        /// for the shell and for the formKeyboard calls.
        /// </summary>
        private string RootId => "acctReport" + Kind;

        /// <summary>
        /// Resolved on every read. It is false when no AccountingFeature is registered or it is
        /// disabled; the page then renders the not-found content and both lifecycle methods return
        /// at once.
        /// </summary>
        private bool Enabled => Services.GetService<AccountingFeature>() is { Enabled: true };

        private IFinancialYearContext YearsContext => Services.GetRequiredService<IFinancialYearContext>();

        /// <summary>
        /// Kinds that take a From date. For the others (BankBalances, AccountHeadList) ShowAsync
        /// sends the year's start date as the period start.
        /// </summary>
        private bool UsesPeriod => Kind is AcctReportKind.DayBook or AcctReportKind.GeneralLedger
            or AcctReportKind.BankLedger or AcctReportKind.ReceiptsAndPayments
            or AcctReportKind.DeficitDays or AcctReportKind.TrialBalance;

        /// <summary>
        /// Only these kinds show the cost centre picker; every other kind sends a null centre both
        /// to BookData.LoadAsync and to the request.
        /// </summary>
        private bool UsesCostCentre => Kind is AcctReportKind.DayBook or AcctReportKind.GeneralLedger
            or AcctReportKind.BankLedger or AcctReportKind.TrialBalance;

        /// <summary>
        /// Turns the layout's upper-case default title into the page's mixed-case title; any title
        /// not listed, Trial Balance's included, ends up as "Trial Balance".
        /// </summary>
        private string Title => AccountingReportLayouts.DefaultTitle(Kind) switch
        {
            "DAY BOOK" => "Day Book",
            "GENERAL LEDGER" => "General Ledger",
            "BANK LEDGER" => "Bank Ledger",
            "RECEIPTS AND PAYMENTS" => "Receipts and Payments",
            "BANK BALANCES" => "Bank Balances",
            "ACCOUNT HEAD LIST" => "Account Head List",
            "DAYS WITH A DEFICIT" => "Deficit Days",
            _ => "Trial Balance",
        };

        private string Blurb => Kind switch
        {
            AcctReportKind.DayBook =>
                "Every day with a cash or bank entry: receipts on the left, payments on the right, "
                + "with the opening and closing balance of each day.",
            AcctReportKind.GeneralLedger =>
                "Each account's entries over the period with a running balance - all accounts, or the "
                + "ones you pick.",
            AcctReportKind.BankLedger =>
                "Each bank account's entries over the period with its opening balance and a running "
                + "balance.",
            AcctReportKind.ReceiptsAndPayments =>
                "What came in and what went out through each account, with the opening and closing "
                + "cash and bank balances (the old program's Trial Balance).",
            AcctReportKind.BankBalances =>
                "What each bank account - and the cash in hand - stands at on a day.",
            AcctReportKind.AccountHeadList =>
                "Every account of the chart, by class, with its group and legacy number.",
            AcctReportKind.DeficitDays =>
                "The days on which cash or bank ended below zero - more was paid out than there was.",
            // AcctReportKind.TrialBalance (and anything else)
            _ => "Every account with its opening balance, the period's debits and credits, and its "
                + "closing balance; debits and credits total the same.",
        };

        /// <summary>
        /// Builds the page by hand. When the feature is off, only the not-found content renders.
        /// Otherwise it renders the title, the header, the header band and the serial-entry shell,
        /// whose three panes come from the Build* fragment methods. The collapse flags of the panes
        /// are two-way bound through the callbacks.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (!Enabled)
            {
                builder.OpenComponent<Best.Core.Components.Pages.NotFoundContent>(0);
                builder.CloseComponent();
                return;
            }

            builder.OpenComponent<PageTitle>(1);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(title => title.AddContent(3, Title)));
            builder.CloseComponent();

            builder.OpenComponent<Best.Core.Components.Layout.PageHeader>(4);
            builder.AddAttribute(5, "Title", Title);
            builder.CloseComponent();

            builder.OpenComponent<AccountingHeaderBand>(6);
            // The band's own cost centre display is switched off; reports that filter by cost
            // centre get their own picker in BuildOptions.
            builder.AddAttribute(7, "ShowCostCentre", false);
            builder.CloseComponent();

            builder.OpenComponent<SerialEntryShell>(8);
            builder.AddAttribute(9, "RootId", RootId);
            // Always false: while a report is building, the grid pane shows a DxLoadingPanel
            // instead (see BuildGridContent).
            builder.AddAttribute(10, "IsLoading", false);
            // The shell's add-new button does not create anything here; StartNew only reopens and
            // focuses the options pane.
            builder.AddAttribute(11, "AddNew", EventCallback.Factory.Create(this, StartNew));
            builder.AddAttribute(12, "AddNewTitle", NewEntryTitle);
            builder.AddAttribute(13, "AddNewIcon", "up");
            builder.AddAttribute(14, "EditPaneCollapsed", formCollapsed);
            builder.AddAttribute(15, "EditPaneCollapsedChanged",
                EventCallback.Factory.Create<bool>(this, v => formCollapsed = v));
            builder.AddAttribute(16, "GridPaneCollapsed", gridCollapsed);
            builder.AddAttribute(17, "GridPaneCollapsedChanged",
                EventCallback.Factory.Create<bool>(this, v => gridCollapsed = v));
            // Passed as method groups, so each time the shell renders these run again against the
            // current field values.
            builder.AddAttribute(18, "FormContent", (RenderFragment)BuildFormContent);
            builder.AddAttribute(19, "FormActions", (RenderFragment)BuildFormActions);
            builder.AddAttribute(20, "GridContent", (RenderFragment)BuildGridContent);
            builder.CloseComponent();
        }

        /// <summary>
        /// Renders the blurb, then any error message, then either the no-year warning or the
        /// options layout.
        /// </summary>
        private void BuildFormContent(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "p");
            builder.AddAttribute(1, "class", "text-muted small");
            builder.AddAttribute(2, "id", "reportBlurb");
            builder.AddContent(3, Blurb);
            builder.CloseElement();

            if (problem is not null)
            {
                builder.OpenElement(4, "div");
                builder.AddAttribute(5, "class", "alert alert-danger py-2");
                builder.AddAttribute(6, "id", "reportProblem");
                builder.AddAttribute(7, "role", "alert");
                builder.AddContent(8, problem);
                builder.CloseElement();
            }

            // Without a financial year there is nothing to select, so the options are not rendered
            // at all; BuildFormActions also disables Show report in this case.
            if (noYears)
            {
                builder.AddMarkupContent(9,
                    "<div class=\"alert alert-warning py-2\" id=\"noFinancialYear\" role=\"alert\">"
                    + "No financial year has been set up yet, so there are no books to report on. "
                    + "A Super Admin creates one under <strong>Administration &gt; Financial Years</strong>.</div>");
                return;
            }

            builder.OpenComponent<DxFormLayout>(10);
            builder.AddAttribute(11, "CssClass", "w-100 floating-form");
            builder.AddAttribute(12, "CaptionPosition", CaptionPosition.Horizontal);
            builder.AddAttribute(13, "ChildContent", (RenderFragment)BuildOptions);
            builder.CloseComponent();
        }

        /// <summary>
        /// Adds one layout item per option, and only the options Kind needs. Each item keeps fixed
        /// sequence numbers, so conditional items never shift the numbers of the others.
        /// </summary>
        private void BuildOptions(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DxFormLayoutItem>(0);
            builder.AddAttribute(1, "Caption", "Financial Year");
            builder.AddAttribute(2, "ColSpanMd", 3);
            // The layout item's context argument is ignored; the fragment only renders the editor.
            builder.AddAttribute(3, "ChildContent", (RenderFragment<object>)(_ => item =>
            {
                item.OpenComponent<DxComboBox<FinancialYear, int>>(0);
                item.AddAttribute(1, "Data", yearChoices);
                item.AddAttribute(2, "TextFieldName", "Name");
                item.AddAttribute(3, "ValueFieldName", "Id");
                item.AddAttribute(4, "Value", yearId);
                // A change goes through OnYearChangedAsync, which resets the dates, the picks and
                // any shown report for the new year.
                item.AddAttribute(5, "ValueChanged", EventCallback.Factory.Create<int>(this, OnYearChangedAsync));
                item.AddAttribute(6, "InputId", "reportYearInput");
                // No clear button, since yearId is a plain int and a year must always stay
                // selected.
                item.AddAttribute(7, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Never);
                item.AddAttribute(8, "FilteringMode", DataGridFilteringMode.Contains);
                item.CloseComponent();
            }));
            builder.CloseComponent();

            if (UsesPeriod)
            {
                builder.OpenComponent<DxFormLayoutItem>(4);
                builder.AddAttribute(5, "Caption", "From");
                builder.AddAttribute(6, "ColSpanMd", 3);
                builder.AddAttribute(7, "ChildContent", (RenderFragment<object>)(_ => item =>
                {
                    item.OpenComponent<AppDateEdit<DateTime>>(0);
                    item.AddAttribute(1, "InputId", "reportFromInput");
                    // Limits the From date to the selected year's start and end, set by
                    // SelectYearAsync.
                    item.AddAttribute(2, "MinDate", (DateTime?)yearStart);
                    item.AddAttribute(3, "MaxDate", (DateTime?)yearEnd);
                    item.AddAttribute(4, "Date", from);
                    item.AddAttribute(5, "DateChanged", EventCallback.Factory.Create<DateTime>(this, v => from = v));
                    item.AddAttribute(6, "DateExpression", (Expression<Func<DateTime>>)(() => from));
                    item.CloseComponent();
                }));
                builder.CloseComponent();
            }

            // The To item appears for the period kinds and for BankBalances, where it is captioned
            // "As On"; AccountHeadList shows only the year.
            if (UsesPeriod || Kind == AcctReportKind.BankBalances)
            {
                builder.OpenComponent<DxFormLayoutItem>(8);
                builder.AddAttribute(9, "Caption", Kind == AcctReportKind.BankBalances ? "As On" : "To");
                builder.AddAttribute(10, "ColSpanMd", 3);
                builder.AddAttribute(11, "ChildContent", (RenderFragment<object>)(_ => item =>
                {
                    item.OpenComponent<AppDateEdit<DateTime>>(0);
                    item.AddAttribute(1, "InputId", "reportToInput");
                    item.AddAttribute(2, "RelativeTo", (DateTime?)from);
                    item.AddAttribute(3, "MinDate", (DateTime?)yearStart);
                    item.AddAttribute(4, "MaxDate", (DateTime?)yearEnd);
                    item.AddAttribute(5, "Date", to);
                    item.AddAttribute(6, "DateChanged", EventCallback.Factory.Create<DateTime>(this, v => to = v));
                    item.AddAttribute(7, "DateExpression", (Expression<Func<DateTime>>)(() => to));
                    item.CloseComponent();
                }));
                builder.CloseComponent();
            }

            if (UsesCostCentre)
            {
                builder.OpenComponent<DxFormLayoutItem>(12);
                builder.AddAttribute(13, "Caption", "Cost Centre");
                builder.AddAttribute(14, "ColSpanMd", 3);
                builder.AddAttribute(15, "ChildContent", (RenderFragment<object>)(_ => item =>
                {
                    item.OpenComponent<DxComboBox<CostCentre, int?>>(0);
                    item.AddAttribute(1, "Data", centreChoices);
                    item.AddAttribute(2, "TextFieldName", "Display");
                    item.AddAttribute(3, "ValueFieldName", "Id");
                    // A null centreId means no cost centre filter, shown as "#all departments";
                    // clearing the box sets it back to null.
                    item.AddAttribute(4, "Value", centreId);
                    item.AddAttribute(5, "ValueChanged", EventCallback.Factory.Create<int?>(this, v => centreId = v));
                    item.AddAttribute(6, "InputId", "reportCentreInput");
                    item.AddAttribute(7, "NullText", "#all departments");
                    item.AddAttribute(8, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Auto);
                    item.AddAttribute(9, "FilteringMode", DataGridFilteringMode.Contains);
                    item.CloseComponent();
                }));
                builder.CloseComponent();
            }

            // The General Ledger gets an account tag box plus a check box that decides whether
            // cash and bank heads are offered.
            if (Kind == AcctReportKind.GeneralLedger)
            {
                builder.OpenComponent<DxFormLayoutItem>(16);
                builder.AddAttribute(17, "Caption", "Accounts");
                builder.AddAttribute(18, "ColSpanMd", 9);
                builder.AddAttribute(19, "ChildContent", (RenderFragment<object>)(_ => item =>
                {
                    item.OpenComponent<DxTagBox<HeadChoice, int>>(0);
                    // AccountChoices is recomputed on each render, so ticking the check box adds
                    // the cash and bank heads to this list at once.
                    item.AddAttribute(1, "Data", AccountChoices);
                    item.AddAttribute(2, "TextFieldName", "Display");
                    item.AddAttribute(3, "ValueFieldName", "Id");
                    item.AddAttribute(4, "InputId", "reportAccountsInput");
                    item.AddAttribute(5, "NullText", "#all accounts");
                    item.AddAttribute(6, "FilteringMode", DataGridFilteringMode.Contains);
                    item.AddAttribute(7, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Auto);
                    // selectedHeadIds is shared with the Bank Ledger tag box below; only one of
                    // the two renders for a given Kind, and SelectYearAsync empties it.
                    item.AddAttribute(8, "Values", selectedHeadIds);
                    item.AddAttribute(9, "ValuesChanged",
                        EventCallback.Factory.Create<IEnumerable<int>>(this, v => selectedHeadIds = v));
                    item.AddAttribute(10, "ValuesExpression", (Expression<Func<IEnumerable<int>>>)(() => selectedHeadIds));
                    item.CloseComponent();
                }));
                builder.CloseComponent();

                builder.OpenComponent<DxFormLayoutItem>(20);
                builder.AddAttribute(21, "Caption", NoCaption);
                builder.AddAttribute(22, "ColSpanMd", 3);
                builder.AddAttribute(23, "ChildContent", (RenderFragment<object>)(_ => item =>
                {
                    item.OpenComponent<DxCheckBox<bool>>(0);
                    item.AddAttribute(1, "LabelPosition", LabelPosition.Left);
                    item.AddAttribute(2, "CssClass", "report-cashbank-check");
                    item.AddAttribute(3, "Checked", includeCashBank);
                    item.AddAttribute(4, "CheckedChanged",
                        EventCallback.Factory.Create<bool>(this, v => includeCashBank = v));
                    item.AddAttribute(5, "CheckedExpression", (Expression<Func<bool>>)(() => includeCashBank));
                    item.AddAttribute(6, "ChildContent",
                        (RenderFragment)(label => label.AddContent(7, "Include cash and bank accounts")));
                    item.CloseComponent();
                }));
                builder.CloseComponent();
            }

            // The Bank Ledger offers only heads whose CashBankKind is Bank; an empty pick is sent
            // as null, meaning every bank account.
            if (Kind == AcctReportKind.BankLedger)
            {
                builder.OpenComponent<DxFormLayoutItem>(24);
                builder.AddAttribute(25, "Caption", "Bank Accounts");
                builder.AddAttribute(26, "ColSpanMd", 9);
                builder.AddAttribute(27, "ChildContent", (RenderFragment<object>)(_ => item =>
                {
                    item.OpenComponent<DxTagBox<HeadChoice, int>>(0);
                    item.AddAttribute(1, "Data", bankChoices);
                    item.AddAttribute(2, "TextFieldName", "Display");
                    item.AddAttribute(3, "ValueFieldName", "Id");
                    item.AddAttribute(4, "InputId", "reportBanksInput");
                    item.AddAttribute(5, "NullText", "#all bank accounts");
                    item.AddAttribute(6, "FilteringMode", DataGridFilteringMode.Contains);
                    item.AddAttribute(7, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Auto);
                    item.AddAttribute(8, "Values", selectedHeadIds);
                    item.AddAttribute(9, "ValuesChanged",
                        EventCallback.Factory.Create<IEnumerable<int>>(this, v => selectedHeadIds = v));
                    item.AddAttribute(10, "ValuesExpression", (Expression<Func<IEnumerable<int>>>)(() => selectedHeadIds));
                    item.CloseComponent();
                }));
                builder.CloseComponent();
            }
        }

        /// <summary>
        /// The button's "save-btn" class is the selector that OnAfterRenderAsync gives
        /// formKeyboard.init, so Ctrl+S reaches this button only while the class stays.
        /// </summary>
        private void BuildFormActions(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DxButton>(0);
            builder.AddAttribute(1, "Text", "Show report");
            builder.AddAttribute(2, "CssClass", "save-btn report-show-btn");
            builder.AddAttribute(3, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ShowAsync));
            // Disabled while a report builds and when no year exists, matching the early return in
            // ShowAsync.
            builder.AddAttribute(4, "Enabled", !busy && !noYears);
            builder.AddAttribute(5, "RenderStyle", ButtonRenderStyle.Primary);
            builder.AddAttribute(6, "title", "Build the report (Ctrl+S)");
            builder.CloseComponent();
            builder.AddMarkupContent(7,
                "<span class=\"text-muted small align-self-center\">Print and the PDF, Excel and Word exports are on the report's own toolbar.</span>");
        }

        /// <summary>
        /// Shows one of three states, in this order of priority: building, the finished report, or
        /// a prompt to choose options.
        /// </summary>
        private void BuildGridContent(RenderTreeBuilder builder)
        {
            if (busy)
            {
                // The empty min-height div gives the loading panel an area to cover, because the
                // pane has no other content while busy.
                builder.OpenComponent<DxLoadingPanel>(0);
                builder.AddAttribute(1, "Visible", true);
                builder.AddAttribute(2, "ApplyBackgroundShading", false);
                builder.AddAttribute(3, "Text", "Building the report...");
                builder.AddAttribute(4, "CssClass", "report-loading-panel");
                builder.AddAttribute(5, "ChildContent",
                    (RenderFragment)(panel => panel.AddMarkupContent(6, "<div style=\"min-height: 220px\"></div>")));
                builder.CloseComponent();
                return;
            }

            if (report is not null)
            {
                builder.OpenElement(7, "div");
                builder.AddAttribute(8, "class", "report-viewer-page");
                // The viewer receives the XtraReport that ShowAsync built; a new report, or null
                // after a failure or a year change, replaces it on the next render.
                builder.OpenComponent<DxReportViewer>(9);
                builder.AddAttribute(10, "Report", report);
                builder.AddAttribute(11, "CssClass", "report-viewer-frame");
                builder.CloseComponent();
                builder.CloseElement();
                return;
            }

            builder.AddMarkupContent(12,
                "<p class=\"text-muted p-3\" id=\"noReportYet\">Choose the period and select Show report.</p>");
        }

        /// <summary>
        /// Returns early when disabled. An optional DefaultYearBootstrap runs before the years are
        /// listed; it is awaited outside the try.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            if (!Enabled) return;
            if (Services.GetService<DefaultYearBootstrap>() is { } bootstrap)
                await bootstrap.EnsureAsync();

            try
            {
                yearChoices = await Services.GetRequiredService<FinancialYearService>().ListAsync();
                // The context's current year is read before the empty check, so the read happens
                // even when no year exists.
                FinancialYear? current = await YearsContext.GetCurrentAsync();
                if (yearChoices.Count == 0)
                {
                    noYears = true;
                    return;
                }
                // Prefers the context's current year if it is in the list, else the first listed
                // year. Example: listed ids 3 and 5 with current id 7 selects 3.
                await SelectYearAsync(current is not null && yearChoices.Any(y => y.Id == current.Id)
                    ? current.Id : yearChoices[0].Id);
            }
            catch (Exception ex)
            {
                // A failure in listing, reading the current year or loading that year's choices
                // ends here; GetBaseException gives the innermost message.
                problem = "The financial years could not be read: " + ex.GetBaseException().Message;
            }
        }

        /// <summary>
        /// On the first render it wires the shared keyboard map to this root, using the save and
        /// reset button selectors.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (!Enabled) return;
            if (firstRender)
                // the shared keyboard map; Ctrl+S presses Show report.
                await JS.InvokeVoidAsync("formKeyboard.init", RootId, ".save-btn", ".reset-btn");
            // Focus is a one-time step taken once years exist. The From input is targeted for
            // period kinds; otherwise null is passed to the JS function.
            if (focusPending && !noYears)
            {
                focusPending = false;
                await JS.InvokeVoidAsync("formKeyboard.focusFirstField", RootId,
                    UsesPeriod ? "reportFromInput" : null);
            }
        }

        private string NewEntryTitle => "Back to the report options";

        /// <summary>
        /// New entry (the title-bar button) - back to the report options above, expanding that pane,
        /// and on to its first control.
        /// </summary>
        private async Task StartNew()
        {
            // Expands and re-renders the options pane before focusing, so the target input is
            // present to receive focus.
            formCollapsed = false;
            await InvokeAsync(StateHasChanged);
            await JS.InvokeVoidAsync("formKeyboard.focusFirstField", RootId,
                UsesPeriod ? "reportFromInput" : null);
        }

        /// <summary>
        /// Make a year current - fresh choices of cost centres and accounts from its books, and its
        /// defaults: the whole year, or for bank balances a day within the year.
        /// </summary>
        private async Task SelectYearAsync(int id)
        {
            // First throws if id is not listed; the ids come from the year combo, whose Data is
            // this same list.
            FinancialYear year = yearChoices.First(y => y.Id == id);
            yearId = id;
            yearStart = year.StartDate;
            yearEnd = year.EndDate;
            DateTime today = DateTime.Today;
            // Example for a year running 1 Apr to 31 Mar: on 15 Jan inside it, BankBalances gets
            // to = 15 Jan. Once the year has ended, to = 31 Mar. Before it starts, to = 1 Apr.
            from = year.StartDate;
            // Bank balances are as on a day - today while the year is still running, the year's
            // last day once it is over; everything else is for the whole year.
            to = Kind == AcctReportKind.BankBalances
                ? today < year.StartDate ? year.StartDate : today > year.EndDate ? year.EndDate : today
                : year.EndDate;
            // The cost centre and head ids belong to the previous year's books, so the picks are
            // reset.
            centreId = null;
            selectedHeadIds = [];

            // Each year has its own database context from CreateDbContextForAsync; it is disposed
            // when this method ends.
            await using AccountingDbContext books = await YearsContext.CreateDbContextForAsync(year);
            centreChoices = await books.CostCentres.AsNoTracking().OrderBy(c => c.Code).ToListAsync();
            List<AccountHead> heads = await books.AccountHeads.AsNoTracking().OrderBy(h => h.Code)
                .ToListAsync();
            // IsCashOrBank is true for any CashBankKind other than None; AccountChoices uses it to
            // hide those heads unless the check box is ticked.
            allHeads = [.. heads.Select(h => new HeadChoice(h.Id, h.Display, h.CashBankKind is not CashBankKind.None))];
            // Only Bank heads are listed here, so heads of any other cash or bank kind are left
            // out of the Bank Ledger picker.
            bankChoices = [.. heads.Where(h => h.CashBankKind == CashBankKind.Bank)
                .Select(h => new HeadChoice(h.Id, h.Display, true))];
            // Drops any report built for the previous year so the viewer never shows one that no
            // longer matches the options.
            report = null;
        }

        /// <summary>
        /// Clears the old message first, so a successful switch removes it; a failure shows why the
        /// year could not be opened.
        /// </summary>
        private async Task OnYearChangedAsync(int id)
        {
            try
            {
                problem = null;
                await SelectYearAsync(id);
            }
            catch (Exception ex)
            {
                problem = "That year could not be opened: " + ex.GetBaseException().Message;
            }
        }

        /// <summary>
        /// Validates the dates and loads the year's book data. It then gathers the company and the
        /// brand colour, builds the request and lets the factory create the report. Busy covers the
        /// whole build.
        /// </summary>
        private async Task ShowAsync()
        {
            // Guards against a second press, including Ctrl+S, while a build is running.
            if (busy || noYears) return;
            problem = null;
            // Only period kinds are checked; BankBalances uses just the To date. Example: From 10
            // May with To 2 May stops here with a message.
            if (UsesPeriod && from.Date > to.Date)
            {
                problem = "The From date is after the To date.";
                return;
            }
            busy = true;
            // Renders now, so the loading panel and the disabled button appear before the awaits
            // below.
            StateHasChanged();
            try
            {
                FinancialYear year = yearChoices.First(y => y.Id == yearId);
                BookData data;
                // The context is disposed as soon as BookData.LoadAsync returns; everything after
                // works only from data.
                await using (AccountingDbContext books = await YearsContext.CreateDbContextForAsync(year))
                {
                    // The cost centre filter is applied while loading, and only for kinds that
                    // show the picker.
                    data = await BookData.LoadAsync(books, UsesCostCentre ? centreId : null);
                }
                CompanyProfile company = await CompanyAsync();
                ClaimsPrincipal? principal = AuthenticationStateTask is null
                    ? null : (await AuthenticationStateTask).User;
                Best.Core.Data.UserPreferencesCache? prefs = Services.GetService<Best.Core.Data.UserPreferencesCache>();
                // Falls back to a fixed colour when no preferences cache is registered.
                string brandColor = prefs is not null
                    ? await Best.Printing.UserBrandColor.GetAsync(prefs, principal)
                    : "#5F368D";

                // An empty pick becomes null in the request. Example: no tags chosen gives null,
                // meaning all accounts; tags 4 and 9 give a two-item list.
                var accountIds = selectedHeadIds.ToList();
                // Non-period kinds get the year's start as the period start; includeCashBank is
                // passed for every kind.
                AcctReportRequest request = new(
                    Kind,
                    UsesPeriod ? from : year.StartDate,
                    to,
                    accountIds.Count == 0 ? null : accountIds,
                    includeCashBank,
                    UsesCostCentre ? centreId : null);
                // The logger is optional; it is null when no logger factory is registered.
                report = AccountingReportFactory.Create(
                    request, data, company, brandColor,
                    Services.GetService<Microsoft.Extensions.Logging.ILoggerFactory>()?.CreateLogger("AccountingReports"));
                // Expands the viewer pane so a newly built report is visible even if the user had
                // collapsed it.
                gridCollapsed = false;
            }
            catch (Exception ex)
            {
                // A failed build clears any earlier report, so the viewer does not show one that
                // no longer matches the options.
                report = null;
                problem = "The report could not be built: " + ex.GetBaseException().Message;
            }
            finally
            {
                // Resets busy on success and on failure; the component renders again after the
                // click handler finishes.
                busy = false;
            }
        }

        /// <summary>
        /// Reads the company profile through the contracting database when its factory is
        /// registered. If the factory is missing or the read throws, a profile with an empty name
        /// is returned so the report can still be built.
        /// </summary>
        private async Task<CompanyProfile> CompanyAsync()
        {
            IDbContextFactory<ContractingDbContext>? contractingFactory = Services.GetService<IDbContextFactory<ContractingDbContext>>();
            if (contractingFactory is not null)
            {
                try
                {
                    return await CompanySettings.GetAsync(contractingFactory);
                }
                catch (Exception) { }
            }
            return new CompanyProfile { Name = string.Empty };
        }

        [Inject]
        private AuthenticationStateProvider Authentication { get; set; } = null!;

        [Inject]
        private IToastNotificationService ToastService { get; set; } = null!;

        /// <summary>
        /// Used to resolve optional services (feature flag, bootstrap, preferences cache, logger
        /// factory, contracting factory) that may be absent.
        /// </summary>
        [Inject]
        private IServiceProvider Services { get; set; } = null!;

        [Inject]
        private IJSRuntime JS { get; set; } = null!;

        /// <summary>
        /// Starts true so OnAfterRenderAsync focuses the first field once; StartNew focuses without
        /// using it.
        /// </summary>
        private bool focusPending = true;
        private List<FinancialYear> yearChoices = [];
        private List<CostCentre> centreChoices = [];
        private List<HeadChoice> allHeads = [];
        private List<HeadChoice> bankChoices = [];
        /// <summary>
        /// Ids picked in whichever ledger tag box is shown; empty means all accounts.
        /// </summary>
        private IEnumerable<int> selectedHeadIds = [];
        /// <summary>
        /// Hides heads flagged IsCashOrBank unless includeCashBank is set.
        /// </summary>
        private IEnumerable<HeadChoice> AccountChoices => allHeads.Where(h => includeCashBank || !h.IsCashOrBank);

        /// <summary>
        /// One pickable account head: its id, its display text, and whether it is a cash or bank
        /// head.
        /// </summary>
        private sealed record HeadChoice(int Id, string Display, bool IsCashOrBank);

        private bool formCollapsed;
        private bool gridCollapsed;
        /// <summary>
        /// True only while ShowAsync is building; it disables the button and shows the loading
        /// panel.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Set when no financial year exists. It hides the options, disables Show report and stops
        /// the focus step.
        /// </summary>
        private bool noYears;
        private bool includeCashBank;
        /// <summary>
        /// The message shown in the red alert; null hides it.
        /// </summary>
        private string? problem;
        private XtraReport? report;

        /// <summary>
        /// Zero until SelectYearAsync runs; ShowAsync looks the year up by this id.
        /// </summary>
        private int yearId;
        private int? centreId;
        /// <summary>
        /// From and To of the report. For non-period kinds ShowAsync ignores from, and for
        /// BankBalances to is the as-on day.
        /// </summary>
        private DateTime from;
        private DateTime to;
        private DateTime yearStart;
        private DateTime yearEnd;
    }
}
