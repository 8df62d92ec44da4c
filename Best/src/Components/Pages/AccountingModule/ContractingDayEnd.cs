/*
 * Hand-built Blazor page that previews one day's Contracting receipts and expenses through
 * DayEndPostingService, posts them, lists the days already posted, and lets a SuperAdmin reopen a
 * posted day with a reason. OnInitializedAsync reads the user and loads the lists, then opens on
 * the first pending day and loads its preview. Choosing a day, posting and reopening all end in
 * LoadPreviewAsync, which refills the preview field that BuildForm and BuildActions render from.
 * PostAsync and ReopenAsync share the busy flag, which blocks re-entry and disables the action
 * buttons while a call is running. When the Enabled check fails, nothing is loaded and only
 * NotFoundContent renders.
 */
#pragma warning disable 1591

namespace Best.Components.Pages.AccountingModule
{
    using Accounting;
    using Best.ContractingAccounting;
    using Best.Core.Components.Entry;
    using Best.Core.Components.Layout;
    using Best.Core.Components.Pages;
    using Best.Controls;
    using Contracting.Models;
    using DevExpress.Blazor;
    using Microsoft.AspNetCore.Authorization;
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Authorization;
    using Microsoft.AspNetCore.Components.Rendering;
    using Microsoft.AspNetCore.Components.Web;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.JSInterop;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Threading.Tasks;

    /// <summary>
    /// Access needs the "PageAccess" policy. The nested attribute at the end of the class makes the
    /// page render in interactive server mode, which the event callbacks and JS calls below depend
    /// on.
    /// </summary>
    [Authorize(Policy = "PageAccess")]
    [Route("/accounting/contracting-day-end")]
    [ContractingDayEnd.InteractiveServerRenderModeAttribute]
    public class ContractingDayEnd : ComponentBase
    {
        /// <summary>
        /// The lambda turns each DayEnd into text made of its date, status and year. dayPager holds
        /// the posted days after LoadListsAsync and gives the days grid its Rows, PageSize and
        /// PageIndex.
        /// </summary>
        private readonly ExtractPager<DayEnd> dayPager = new(d => $"{d.Date:dd-MMM-yyyy} {d.Status} {d.YearName}");

        /// <summary>
        /// Starts true so SerialEntryShell shows as loading until OnInitializedAsync finishes. It
        /// also keeps the first-field focus in OnAfterRenderAsync from running too early.
        /// </summary>
        private bool isLoading = true;
        /// <summary>
        /// Set once focus has been moved, so later renders never take focus away from the user
        /// again.
        /// </summary>
        private bool focusedFirstField;
        private bool formCollapsed;
        private bool gridCollapsed;
        /// <summary>
        /// Shared by PostAsync and ReopenAsync. While it is set, both methods return at once, the
        /// Post and Refresh buttons are disabled and the reopen dialog shows as busy.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Read once from the "SuperAdmin" role at start-up. It decides whether the days grid shows
        /// a Reopen button.
        /// </summary>
        private bool isSuperAdmin;
        private string userName;

        /// <summary>
        /// After the first choice this holds only a date part, because OnDayChangedAsync strips the
        /// time. Posting and previewing both use this field, not the value shown in the editor.
        /// </summary>
        private DateTime day = DateTime.Today;
        /// <summary>
        /// Null before the first load and after a failed load. While it is null the form shows only
        /// the day picker and Post stays disabled.
        /// </summary>
        private DayEndPreview preview;
        /// <summary>
        /// Holds at most the 100 dates asked for in LoadListsAsync. pending[0] is the day the page
        /// opens on and the day it moves to after a post.
        /// </summary>
        private List<DateTime> pending = new();
        private List<DayEnd> days = new();

        /// <summary>
        /// Dialog state for reopening. OpenReopen sets all three fields together, and the dialog's
        /// VisibleChanged callback writes reopenOpen back when the dialog closes itself.
        /// </summary>
        private bool reopenOpen;
        private DayEnd reopenDay;
        private string reopenReason;

        [Inject] private AuthenticationStateProvider Authentication { get; set; }
        [Inject] private IToastNotificationService ToastService { get; set; }
        [Inject] private IServiceProvider Services { get; set; }
        [Inject] private IJSRuntime JS { get; set; }

        /// <summary>
        /// Paging actions on dayPager call StateHasChanged, so a page change re-renders this
        /// component and the grid gets the new Rows.
        /// </summary>
        protected override void OnInitialized()
            => dayPager.OnChanged = StateHasChanged;

        /// <summary>
        /// Called by GridPageSizeSync with the size it reports. The size becomes the pager default,
        /// and the page re-renders so the grid picks up the new PageSize.
        /// </summary>
        private void ApplyPageSize(int size)
        {
            dayPager.UseDefaultPageSize(size);
            StateHasChanged();
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Runs only on the first render and only when the feature is on. It wires keyboard
            // handling to the "contractingDayEnd" root, and the ".save-btn" and ".reset-btn"
            // selectors match the CSS classes of the Post and Refresh buttons.
            if (firstRender && Enabled)
                await JS.InvokeVoidAsync("formKeyboard.init",
                    "contractingDayEnd", ".save-btn", ".reset-btn");

            // Runs on the first render after isLoading has been cleared, because the form fields
            // only exist once the shell stops showing as loading. The flag is set before the
            // await, so a render that overlaps the JS call does not focus a second time.
            if (!isLoading && !focusedFirstField && Enabled)
            {
                focusedFirstField = true;
                await JS.InvokeVoidAsync("formKeyboard.focusFirstField", "contractingDayEnd", null);
            }
        }

        // --------------------------------------------------------------------
        // Layout
        // --------------------------------------------------------------------

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Enabled is checked on every render, so the page shows as not found whenever the
            // Accounting feature or the day-end service is missing.
            if (!Enabled)
            {
                builder.OpenComponent<NotFoundContent>(0);
                builder.CloseComponent();
                return;
            }

            builder.OpenComponent<PageTitle>(1);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(title => title.AddContent(0, "Contracting Day End")));
            builder.CloseComponent();

            builder.OpenComponent<PageHeader>(3);
            builder.AddComponentParameter(4, "Title", "Contracting Day End");
            builder.CloseComponent();

            // GridPageSizeSync reports a page size through ApplyPageSize, which feeds it to
            // dayPager.
            builder.OpenComponent<GridPageSizeSync>(5);
            builder.AddComponentParameter(6, "SizeChanged", EventCallback.Factory.Create<int>(this, ApplyPageSize));
            builder.CloseComponent();

            builder.OpenComponent<AccountingHeaderBand>(7);
            builder.AddComponentParameter(8, "ShowCostCentre", false);
            builder.CloseComponent();

            // The form, its action buttons and the posted-days grid are passed as render
            // fragments, so each is rebuilt from the current fields on every render of this page.
            builder.OpenComponent<SerialEntryShell>(9);
            builder.AddComponentParameter(10, "RootId", "contractingDayEnd");
            builder.AddComponentParameter(11, "IsLoading", isLoading);
            builder.AddComponentParameter(12, "EditPaneCollapsed", formCollapsed);
            builder.AddComponentParameter(13, "EditPaneCollapsedChanged", EventCallback.Factory.Create<bool>(this, v => formCollapsed = v));
            builder.AddComponentParameter(14, "GridPaneCollapsed", gridCollapsed);
            builder.AddComponentParameter(15, "GridPaneCollapsedChanged", EventCallback.Factory.Create<bool>(this, v => gridCollapsed = v));
            builder.AddAttribute(16, "FormContent", (RenderFragment)BuildForm);
            builder.AddAttribute(17, "FormActions", (RenderFragment)BuildActions);
            builder.AddAttribute(18, "GridContent", (RenderFragment)BuildDaysGrid);
            builder.CloseComponent();

            // The dialog is always in the tree, and its visibility follows reopenOpen.
            // ConfirmEnabled uses the same blank-reason test that ReopenAsync checks again before
            // calling the service.
            builder.OpenComponent<ConfirmDialog>(19);
            // reopenDay is null until a Reopen button is first clicked, so the header then reads
            // "Reopen " followed by no date instead of throwing.
            builder.AddComponentParameter(20, "HeaderText", $"Reopen {reopenDay?.Date:dd-MMM-yyyy}");
            builder.AddComponentParameter(21, "Width", "480px");
            builder.AddComponentParameter(22, "CssClass", "day-end-reopen-popup");
            builder.AddComponentParameter(23, "ConfirmText", "Reopen day");
            builder.AddComponentParameter(24, "ConfirmCssClass", "day-end-reopen-apply-btn");
            builder.AddComponentParameter(25, "OnConfirm", EventCallback.Factory.Create(this, ReopenAsync));
            builder.AddComponentParameter(26, "Busy", busy);
            builder.AddComponentParameter(27, "ConfirmEnabled", !string.IsNullOrWhiteSpace(reopenReason));
            builder.AddComponentParameter(28, "Visible", reopenOpen);
            builder.AddComponentParameter(29, "VisibleChanged", EventCallback.Factory.Create<bool>(this, v => reopenOpen = v));
            builder.AddAttribute(30, "ChildContent", (RenderFragment)BuildReopenContent);
            builder.CloseComponent();
        }

        /// <summary>
        /// The day picker and the pending-day links always render. The alerts, the lines grid and
        /// the totals below them appear only once preview is loaded.
        /// </summary>
        private void BuildForm(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0,
                "<p class=\"text-muted small mb-2\">Posts a day's Contracting receipts and expenses into the books of the financial year that holds the day - one voucher for each, to the "
                + "accounts set under <strong>Day-End Accounts</strong> - and then <strong>locks the day</strong>: its receipts and expenses can no longer be "
                + "added, changed or removed. A Super Admin can reopen a day; its vouchers are then reversed (never deleted).</p>");

            builder.OpenComponent<DxFormLayout>(1);
            builder.AddComponentParameter(2, "CssClass", "w-100 floating-form");
            builder.AddComponentParameter(3, "CaptionPosition", CaptionPosition.Horizontal);
            builder.AddAttribute(4, "ChildContent", (RenderFragment)(layout =>
            {
                layout.OpenComponent<DxFormLayoutItem>(0);
                layout.AddComponentParameter(1, "Caption", "Day");
                layout.AddComponentParameter(2, "ColSpanMd", 4);
                layout.AddAttribute(3, "ChildContent", (RenderFragment<object>)(_ => item =>
                {
                    item.OpenComponent<AppDateEdit<DateTime>>(0);
                    item.AddComponentParameter(1, "Date", day);
                    item.AddComponentParameter(2, "DateChanged", EventCallback.Factory.Create<DateTime>(this, OnDayChangedAsync));
                    item.AddComponentParameter(3, "InputId", "dayEndDateInput");
                    item.CloseComponent();
                }));
                layout.CloseComponent();

                layout.OpenComponent<DxFormLayoutItem>(4);
                layout.AddComponentParameter(5, "ColSpanMd", 8);
                layout.AddAttribute(6, "ChildContent", (RenderFragment<object>)(_ => BuildPendingDays));
                layout.CloseComponent();
            }));
            builder.CloseComponent();

            if (preview is null)
                return;

            var posted = preview.Posted;

            // A posted day takes priority. The "no receipts or expenses" note only shows for an
            // unposted day with no lines.
            if (posted is not null)
            {
                builder.OpenElement(5, "div");
                builder.AddAttribute(6, "class", "alert alert-success py-2 mt-2");
                builder.AddAttribute(7, "id", "dayEndAlreadyPosted");
                builder.AddAttribute(8, "role", "status");
                builder.AddContent(9, preview.Date.ToString("dd-MMM-yyyy"));
                builder.AddContent(10, " is posted (");
                builder.AddContent(11, posted.EntryCount);
                builder.AddContent(12, " entries, books ");
                builder.AddContent(13, posted.YearName);
                builder.AddContent(14, ", by ");
                builder.AddContent(15, posted.PostedBy ?? "-");
                builder.AddContent(16, " on ");
                // PostedUtc goes through ClientTime.ToClient before it is formatted with "g", the
                // short date-and-time pattern.
                builder.AddContent(17, ClientTime.ToClient(posted.PostedUtc).ToString("g"));
                builder.AddContent(18, ") - its receipts and expenses are locked.");
                builder.CloseElement();
            }
            else if (preview.Lines.Count == 0)
            {
                builder.OpenElement(19, "div");
                builder.AddAttribute(20, "class", "alert alert-info py-2 mt-2");
                builder.AddAttribute(21, "id", "dayEndNothing");
                builder.AddAttribute(22, "role", "status");
                builder.AddContent(23, preview.Date.ToString("dd-MMM-yyyy"));
                builder.AddContent(24, " has no receipts or expenses.");
                builder.CloseElement();
            }

            // Problems only block posting while the day is unposted, so they are hidden once the
            // day is posted.
            if (preview.Posted is null && preview.Problems.Count > 0)
            {
                builder.OpenElement(25, "div");
                builder.AddAttribute(26, "class", "alert alert-danger py-2 mt-2");
                builder.AddAttribute(27, "id", "dayEndProblems");
                builder.AddAttribute(28, "role", "alert");
                builder.AddMarkupContent(29, "<div class=\"fw-semibold\">This day cannot be posted yet:</div>");
                builder.OpenElement(30, "ul");
                builder.AddAttribute(31, "class", "mb-0");

                foreach (var problem in preview.Problems)
                {
                    builder.OpenElement(32, "li");
                    builder.AddContent(33, problem);
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();
            }

            // Lists the accounts that posting would add to the books of preview.YearName. It is
            // hidden once the day is posted.
            if (preview.Posted is null && preview.AccountsToCreate.Count > 0)
            {
                builder.OpenElement(34, "div");
                builder.AddAttribute(35, "class", "alert alert-info py-1 px-2 mt-2 small");
                builder.AddAttribute(36, "id", "dayEndToCreate");
                builder.AddAttribute(37, "role", "status");
                builder.AddContent(38, "Posting will create these accounts in the books for ");
                builder.AddContent(39, preview.YearName);
                builder.AddContent(40, ": ");
                builder.AddContent(41, string.Join("; ", preview.AccountsToCreate));
                builder.AddContent(42, ".");
                builder.CloseElement();
            }

            // The lines grid and totals appear whenever there are lines, whether or not the day is
            // posted.
            if (preview.Lines.Count > 0)
            {
                builder.OpenComponent<StandardGrid<DayEndLine>>(43);
                builder.AddComponentParameter(44, "Items", preview.Lines);
                // Refreshing from the grid reloads only the preview. The pending list and the
                // posted-days list stay as they were.
                builder.AddComponentParameter(45, "OnRefresh", EventCallback.Factory.Create(this, LoadPreviewAsync));
                builder.AddComponentParameter(46, "PaneCssClass", "mt-2 h-auto");
                builder.AddComponentParameter(47, "CssClass", "day-end-lines mt-2");
                builder.AddComponentParameter(48, "FocusedRowEnabled", false);
                builder.AddAttribute(49, "Columns", (RenderFragment)BuildLineColumns);
                builder.CloseComponent();

                builder.OpenElement(50, "div");
                builder.AddAttribute(51, "class", "d-flex gap-4 small mt-1");
                builder.AddAttribute(52, "id", "dayEndTotals");

                builder.OpenElement(53, "span");
                builder.AddContent(54, "Received: ");
                builder.OpenElement(55, "strong");
                builder.AddContent(56, preview.ReceiptsTotal.ToString("N2"));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(57, "span");
                builder.AddContent(58, "Paid: ");
                builder.OpenElement(59, "strong");
                builder.AddContent(60, preview.PaymentsTotal.ToString("N2"));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(61, "span");
                builder.AddContent(62, "Net: ");
                builder.OpenElement(63, "strong");
                // Net is receipts minus payments. For example, 1,500.00 received and 400.00 paid
                // shows 1,100.00. The result can be negative.
                builder.AddContent(64, (preview.ReceiptsTotal - preview.PaymentsTotal).ToString("N2"));
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }
        }

        /// <summary>
        /// Lists the unposted days as links that switch the preview to that day. pending holds at
        /// most 100 dates, so the "more" count is at most 92.
        /// </summary>
        private void BuildPendingDays(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "small text-muted pt-2");
            builder.AddAttribute(2, "id", "dayEndPending");

            if (pending.Count == 0)
            {
                builder.AddMarkupContent(3, "<span>Every day with receipts or expenses is posted.</span>");
            }
            else
            {
                builder.AddMarkupContent(4, "<span>Not posted yet: </span>");

                // Only the first 8 dates become links. With 12 pending days, the first 8 are shown
                // and then "and 4 more".
                foreach (var d in pending.Take(8))
                {
                    builder.OpenElement(5, "a");
                    builder.AddAttribute(6, "href", "javascript:void(0)");
                    builder.AddAttribute(7, "class", "me-2 day-end-pending-link");
                    // Each iteration captures its own d, so a click previews exactly the date
                    // shown on that link.
                    builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnDayChangedAsync(d)));
                    builder.AddContent(9, d.ToString("dd-MMM-yyyy"));
                    builder.CloseElement();
                }

                if (pending.Count > 8)
                {
                    builder.OpenElement(10, "span");
                    builder.AddContent(11, "and ");
                    builder.AddContent(12, pending.Count - 8);
                    builder.AddContent(13, " more");
                    builder.CloseElement();
                }
            }

            builder.CloseElement();
        }

        /// <summary>
        /// The FieldName strings must match DayEndLine property names. "In / Out" has no field: it
        /// is worked out from IsReceipt, so sorting is turned off for it.
        /// </summary>
        private void BuildLineColumns(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DxGridDataColumn>(0);
            builder.AddComponentParameter(1, "FieldName", "Serial");
            builder.AddComponentParameter(2, "Caption", "No");
            builder.AddComponentParameter(3, "Width", "80px");
            builder.CloseComponent();

            builder.OpenComponent<DxGridDataColumn>(4);
            builder.AddComponentParameter(5, "Caption", "In / Out");
            builder.AddComponentParameter(6, "Width", "70px");
            builder.AddComponentParameter(7, "AllowSort", (bool?)false);
            builder.AddAttribute(8, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context => cell =>
                cell.AddContent(0, ((DayEndLine)context.DataItem).IsReceipt ? "In" : "Out")));
            builder.CloseComponent();

            builder.OpenComponent<DxGridDataColumn>(9);
            builder.AddComponentParameter(10, "FieldName", "Description");
            builder.AddComponentParameter(11, "MinWidth", 160);
            builder.CloseComponent();

            builder.OpenComponent<DxGridDataColumn>(12);
            builder.AddComponentParameter(13, "FieldName", "Method");
            builder.AddComponentParameter(14, "Caption", "Mode");
            builder.AddComponentParameter(15, "Width", "75px");
            builder.CloseComponent();

            builder.OpenComponent<DxGridDataColumn>(16);
            builder.AddComponentParameter(17, "FieldName", "DebitAccount");
            builder.AddComponentParameter(18, "Caption", "Debit");
            builder.AddComponentParameter(19, "MinWidth", 150);
            builder.CloseComponent();

            builder.OpenComponent<DxGridDataColumn>(20);
            builder.AddComponentParameter(21, "FieldName", "CreditAccount");
            builder.AddComponentParameter(22, "Caption", "Credit");
            builder.AddComponentParameter(23, "MinWidth", 150);
            builder.CloseComponent();

            builder.OpenComponent<AmountColumn>(24);
            builder.AddComponentParameter(25, "FieldName", "Amount");
            builder.AddComponentParameter(26, "Width", "110px");
            builder.CloseComponent();

            builder.OpenComponent<DxGridDataColumn>(27);
            builder.AddComponentParameter(28, "FieldName", "Problem");
            builder.AddComponentParameter(29, "MinWidth", 120);
            builder.CloseComponent();
        }

        /// <summary>
        /// Post is enabled only when no call is running and the loaded preview says CanPost.
        /// PostAsync checks the same three conditions again. Refresh reloads only the preview.
        /// </summary>
        private void BuildActions(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DxButton>(0);
            builder.AddComponentParameter(1, "Text", "Post day");
            builder.AddComponentParameter(2, "CssClass", "save-btn day-end-post-btn");
            builder.AddComponentParameter(3, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, PostAsync));
            // The same condition is repeated inside PostAsync, so a click that arrives before the
            // button re-renders still does nothing.
            builder.AddComponentParameter(4, "Enabled", !busy && preview is not null && preview.CanPost);
            builder.AddComponentParameter(5, "RenderStyle", ButtonRenderStyle.Primary);
            builder.CloseComponent();

            builder.OpenComponent<DxButton>(6);
            builder.AddComponentParameter(7, "Text", "Refresh");
            builder.AddComponentParameter(8, "CssClass", "reset-btn");
            builder.AddComponentParameter(9, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => LoadPreviewAsync()));
            builder.AddComponentParameter(10, "Enabled", !busy);
            builder.AddComponentParameter(11, "RenderStyle", ButtonRenderStyle.Secondary);
            builder.AddComponentParameter(12, "RenderStyleMode", ButtonRenderStyleMode.Outline);
            builder.CloseComponent();
        }

        /// <summary>
        /// With no posted days, only the heading and a note render: no toolbar and no grid.
        /// </summary>
        private void BuildDaysGrid(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "<h6 class=\"mb-2\" id=\"dayEndListTitle\" data-vk-skip-autofocus=\"true\">Days posted</h6>");

            if (days.Count == 0)
            {
                builder.AddMarkupContent(1, "<div class=\"alert alert-info py-2\" id=\"dayEndNoneYet\" role=\"status\">No day has been posted yet.</div>");
                return;
            }

            builder.OpenComponent<GridToolbar>(2);
            // The grid's own pager is hidden, and paging is done through this toolbar on dayPager.
            // PageIndex is bound both ways so the grid and the toolbar stay in step.
            builder.AddComponentParameter(3, "Paging", (IGridPaging)dayPager);
            builder.CloseComponent();

            builder.OpenComponent<DxGrid>(4);
            builder.AddComponentParameter(5, "TextWrapEnabled", false);
            builder.AddComponentParameter(6, "Data", dayPager.Rows);
            builder.AddComponentParameter(7, "PageSize", dayPager.PageSize);
            builder.AddComponentParameter(8, "CssClass", "grid-fill-height day-end-list");
            builder.AddComponentParameter(9, "PagerVisible", false);
            builder.AddComponentParameter(10, "FocusedRowEnabled", false);
            builder.AddComponentParameter(11, "ShowFilterRow", false);
            builder.AddComponentParameter(12, "PageIndex", dayPager.PageIndex);
            builder.AddComponentParameter(13, "PageIndexChanged", EventCallback.Factory.Create<int>(this, v => dayPager.PageIndex = v));
            builder.AddAttribute(14, "Columns", (RenderFragment)BuildDayColumns);
            builder.CloseComponent();
        }

        /// <summary>
        /// The Vouchers and "Posted / Reopened" columns are built by VoucherText and WhoText. They
        /// have no field, so sorting on them is turned off.
        /// </summary>
        private void BuildDayColumns(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DxGridDataColumn>(0);
            builder.AddComponentParameter(1, "FieldName", "Date");
            builder.AddComponentParameter(2, "Caption", "Day");
            builder.AddComponentParameter(3, "Width", "110px");
            builder.AddComponentParameter(4, "DisplayFormat", "dd-MMM-yyyy");
            builder.CloseComponent();

            builder.OpenComponent<DxGridDataColumn>(5);
            builder.AddComponentParameter(6, "FieldName", "Status");
            builder.AddComponentParameter(7, "Width", "90px");
            builder.CloseComponent();

            builder.OpenComponent<DxGridDataColumn>(8);
            builder.AddComponentParameter(9, "FieldName", "YearName");
            builder.AddComponentParameter(10, "Caption", "Year");
            builder.AddComponentParameter(11, "Width", "80px");
            builder.CloseComponent();

            builder.OpenComponent<DxGridDataColumn>(12);
            builder.AddComponentParameter(13, "FieldName", "EntryCount");
            builder.AddComponentParameter(14, "Caption", "Entries");
            builder.AddComponentParameter(15, "Width", "75px");
            builder.CloseComponent();

            builder.OpenComponent<AmountColumn>(16);
            builder.AddComponentParameter(17, "FieldName", "ReceiptsTotal");
            builder.AddComponentParameter(18, "Caption", "Received");
            builder.AddComponentParameter(19, "Width", "110px");
            builder.CloseComponent();

            builder.OpenComponent<AmountColumn>(20);
            builder.AddComponentParameter(21, "FieldName", "PaymentsTotal");
            builder.AddComponentParameter(22, "Caption", "Paid");
            builder.AddComponentParameter(23, "Width", "110px");
            builder.CloseComponent();

            builder.OpenComponent<DxGridDataColumn>(24);
            builder.AddComponentParameter(25, "Caption", "Vouchers");
            builder.AddComponentParameter(26, "MinWidth", 140);
            builder.AddComponentParameter(27, "AllowSort", (bool?)false);
            builder.AddAttribute(28, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context => cell =>
                cell.AddContent(0, VoucherText((DayEnd)context.DataItem))));
            builder.CloseComponent();

            builder.OpenComponent<DxGridDataColumn>(29);
            builder.AddComponentParameter(30, "Caption", "Posted / Reopened");
            builder.AddComponentParameter(31, "MinWidth", 160);
            builder.AddComponentParameter(32, "AllowSort", (bool?)false);
            builder.AddAttribute(33, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context => cell =>
                cell.AddContent(0, WhoText((DayEnd)context.DataItem))));
            builder.CloseComponent();

            builder.OpenComponent<DxGridDataColumn>(34);
            builder.AddComponentParameter(35, "Caption", "");
            builder.AddComponentParameter(36, "Width", "110px");
            builder.AddComponentParameter(37, "AllowSort", (bool?)false);
            builder.AddAttribute(38, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context => cell =>
            {
                var row = (DayEnd)context.DataItem;

                // Only a SuperAdmin sees the button, and only on rows whose status is Posted.
                // Reopened rows and any other status get an empty cell.
                if (!isSuperAdmin || row.Status != DayEndStatus.Posted)
                    return;

                cell.OpenComponent<DxButton>(0);
                cell.AddComponentParameter(1, "Text", "Reopen");
                cell.AddComponentParameter(2, "CssClass", "day-end-reopen-btn");
                cell.AddComponentParameter(3, "SizeMode", (SizeMode?)SizeMode.Small);
                // row is captured for this cell only, so the dialog opens for the row that was
                // clicked.
                cell.AddComponentParameter(4, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenReopen(row)));
                cell.AddComponentParameter(5, "RenderStyle", ButtonRenderStyle.Secondary);
                cell.AddComponentParameter(6, "RenderStyleMode", ButtonRenderStyleMode.Outline);
                cell.AddComponentParameter(7, "title", "Reverse this day's vouchers and unlock its receipts and expenses");
                cell.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// The count covers only postings still in Posted status. Before any day is chosen it is
        /// null, which renders nothing.
        /// </summary>
        private void BuildReopenContent(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "p-1");
            builder.AddAttribute(2, "id", "dayEndReopenForm");

            builder.OpenElement(3, "p");
            builder.AddAttribute(4, "class", "small text-muted");
            builder.AddContent(5, "Each of the day's ");
            builder.AddContent(6, reopenDay?.Postings.Count(p => p.Status == DayEndPostingStatus.Posted));
            builder.AddContent(7, " vouchers is reversed (dated the day itself, so the day nets to nil) and the day's receipts and expenses can be changed again. Post the day afresh afterwards.");
            builder.CloseElement();

            builder.OpenComponent<DxTextBox>(8);
            builder.AddComponentParameter(9, "InputId", "dayEndReopenReason");
            builder.AddComponentParameter(10, "NullText", "Why is the day being reopened?");
            builder.AddComponentParameter(11, "CssClass", "required-field");
            // OnInput pushes each keystroke into reopenReason, so the confirm button enables as
            // soon as a non-blank reason is typed.
            builder.AddComponentParameter(12, "BindValueMode", BindValueMode.OnInput);
            builder.AddComponentParameter(13, "Text", reopenReason);
            builder.AddComponentParameter(14, "TextChanged", EventCallback.Factory.Create<string>(this, v => reopenReason = v));
            builder.AddComponentParameter(15, "TextExpression", (Expression<Func<string>>)(() => reopenReason));
            builder.CloseComponent();

            builder.CloseElement();
        }

        // --------------------------------------------------------------------
        // Loading
        // --------------------------------------------------------------------

        /// <summary>
        /// The Accounting module and its day-end service both have to be present;
        /// otherwise the page shows as not found.
        /// </summary>
        private bool Enabled =>
            (Services.GetService<AccountingFeature>()?.Enabled ?? false)
            && Services.GetService<DayEndPostingService>() is not null;

        /// <summary>
        /// GetRequiredService throws when the service is missing. Every path that uses Posting is
        /// reached only after Enabled has passed.
        /// </summary>
        private DayEndPostingService Posting => Services.GetRequiredService<DayEndPostingService>();

        protected override async Task OnInitializedAsync()
        {
            // When the feature is off nothing is loaded, and isLoading stays true because the
            // not-found content is shown instead.
            if (!Enabled)
                return;

            var state = await Authentication.GetAuthenticationStateAsync();

            // userName may be null here. It is passed on as the name recorded on a post or reopen.
            userName = state.User.Identity?.Name;
            isSuperAdmin = state.User.IsInRole("SuperAdmin");

            // The lists must load before the day is chosen, because the starting day is taken from
            // pending.
            await LoadListsAsync();

            // Open on the earliest day still to post (today when there is none),
            // previewed straight away so the page is never blank and empty.
            day = pending.Count > 0 ? pending[0] : DateTime.Today;

            await LoadPreviewAsync();

            isLoading = false;
        }

        /// <summary>
        /// Any failure is shown as a toast. The fields keep their earlier values, so if ListAsync
        /// succeeds and PendingDaysAsync fails, days and the pager are new while pending is old.
        /// GetBaseException gives the message of the innermost exception.
        /// </summary>
        private async Task LoadListsAsync()
        {
            try
            {
                days = await Posting.ListAsync();
                dayPager.Load(days);

                pending = await Posting.PendingDaysAsync(100);
            }
            catch (Exception ex)
            {
                ShowError("The day ends could not be read: " + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Reads the preview for the current day field. The caller must set day first, as
        /// OnDayChangedAsync does.
        /// </summary>
        private async Task LoadPreviewAsync()
        {
            try
            {
                preview = await Posting.PreviewAsync(day);
            }
            catch (Exception ex)
            {
                // A bad setting must show, not blank the page.
                preview = null;
                ShowError($"{day:dd-MMM-yyyy} could not be read: {ex.GetBaseException().Message}");
            }
        }

        /// <summary>
        /// Strips the time, so a value carrying a time of day still previews and posts the whole
        /// day.
        /// </summary>
        private async Task OnDayChangedAsync(DateTime value)
        {
            day = value.Date;
            await LoadPreviewAsync();
        }

        /// <summary>
        /// The result is reported as a success toast. The lists are then reloaded and the page
        /// moves on to the first pending day, or stays on the same day when none is left; that day
        /// now previews as posted.
        /// </summary>
        private async Task PostAsync()
        {
            // A second click, a missing preview or a day that cannot be posted ends the call
            // before busy is set.
            if (busy || preview is null || !preview.CanPost)
                return;

            busy = true;

            try
            {
                var result = await Posting.PostAsync(day, userName);

                var created = result.CreatedAccounts.Count > 0
                    ? " Accounts created: " + string.Join("; ", result.CreatedAccounts) + "."
                    : string.Empty;

                ShowSuccess($"{day:dd-MMM-yyyy} posted: {result.DayEnd.EntryCount} vouchers in the books for {result.DayEnd.YearName}.{created}");

                await LoadListsAsync();
                // The lists are reloaded first, so pending no longer contains the day just posted.
                // With pending [2 Mar, 5 Mar] after posting 1 Mar, the page moves to 2 Mar.
                await OnDayChangedAsync(pending.Count > 0 ? pending[0] : day);
            }
            catch (DayEndException ex)
            {
                ShowError(ex.Message);
                // Reloads the preview so it shows the day as it now stands on the server,
                // including any new problems.
                await LoadPreviewAsync();
            }
            finally
            {
                busy = false;
            }
        }

        // --------------------------------------------------------------------
        // Reopen
        // --------------------------------------------------------------------

        private void OpenReopen(DayEnd row)
        {
            // Clears reopenReason so text from an earlier reopen is not carried into the next one,
            // which would otherwise enable the confirm button at once.
            reopenDay = row;
            reopenReason = null;
            reopenOpen = true;
        }

        /// <summary>
        /// The dialog closes only after a successful reopen. On a DayEndException it stays open
        /// with its reason, and the posted-days list is reloaded so the row's status is current.
        /// </summary>
        private async Task ReopenAsync()
        {
            // Checks the same conditions that control the dialog's confirm button.
            if (busy || reopenDay is null || string.IsNullOrWhiteSpace(reopenReason))
                return;

            busy = true;

            try
            {
                var reopened = await Posting.ReopenAsync(reopenDay.Id, reopenReason, userName);

                ShowSuccess($"{reopened.Date:dd-MMM-yyyy} reopened: its vouchers were reversed and its receipts and expenses can be changed again.");

                reopenOpen = false;

                await LoadListsAsync();
                // Moves the preview to the reopened day, which now reads as unposted, so it can be
                // posted again.
                await OnDayChangedAsync(reopened.Date);
            }
            catch (DayEndException ex)
            {
                ShowError(ex.Message);
                await LoadListsAsync();
            }
            finally
            {
                busy = false;
            }
        }

        // --------------------------------------------------------------------
        // Display helpers
        // --------------------------------------------------------------------

        private static string VoucherText(DayEnd row)
        {
            // Postings are ordered by Id, and reversed ones are marked "(reversed)". With six
            // postings the cell reads "V1, V2, V3, V4 and 2 more", shown here with made-up voucher
            // numbers.
            var numbers = row.Postings
                .OrderBy(p => p.Id)
                .Select(p => p.Status == DayEndPostingStatus.Reversed
                    ? p.VoucherNumber + " (reversed)"
                    : p.VoucherNumber)
                .ToList();

            return numbers.Count > 4
                ? $"{string.Join(", ", numbers.Take(4))} and {numbers.Count - 4} more"
                : string.Join(", ", numbers);
        }

        /// <summary>
        /// Posted rows show who posted the day and when. Reopened rows add who reopened it and the
        /// reason given. A missing name shows as "-".
        /// </summary>
        private static string WhoText(DayEnd row)
        {
            var posted = $"{row.PostedBy ?? "-"} {ClientTime.ToClient(row.PostedUtc):g}";

            return row.Status != DayEndStatus.Reopened
                ? posted
                : $"{posted}; reopened by {row.ReopenedBy ?? "-"}: {row.ReopenReason}";
        }

        /// <summary>
        /// Success toasts use the service's default display time and have a close button.
        /// </summary>
        private void ShowSuccess(string text) => ToastService.ShowToast(new ToastOptions { Text = text, RenderStyle = ToastRenderStyle.Success, ShowCloseButton = true });

        /// <summary>
        /// Error toasts stay for 12 seconds, longer than success toasts, so the message can be
        /// read.
        /// </summary>
        private void ShowError(string text) => ToastService.ShowToast(new ToastOptions { Text = text, RenderStyle = ToastRenderStyle.Danger, ShowCloseButton = true, DisplayTime = TimeSpan.FromSeconds(12) });

        /// <summary>
        /// Used as the class attribute above to set interactive server rendering for this page.
        /// </summary>
        private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
        {
            public override IComponentRenderMode Mode => Microsoft.AspNetCore.Components.Web.RenderMode.InteractiveServer;
        }
    }
}
