/*
 * A Blazor page, built by hand on a RenderTreeBuilder, where the user edits one PosSettings object
 * and, when an accounting service is registered, sees and posts what is waiting for Accounting.
 * LoadDataAsync fills the settings, the pending entries and the voucher list from the context it
 * is handed. The form's callbacks write straight into that settings object, and Save checks and
 * stores it before calling LoadAsync. "Post all now" posts through the accounting service, keeps
 * its problem list and reloads. The Human Resource and Accounting sections appear only when the
 * service provider resolves their services.
 */
#pragma warning disable BL0005
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Best.Controls;
using Best.Core.Components;
using Best.Core.Components.Entry;
using Best.Core.Components.Layout;
using Best.Core.Components.Pages;
using Best.PointOfSaleAccounting;
using Best.PointOfSaleStaff;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using PointOfSale.Data;
using PointOfSale.Models;
using PointOfSale.Services;

namespace Best.Components.Pages.PointOfSaleModule
{
    /// <summary>
    /// The POS module's settings (POS Settings): the shift mode the counters use,
    /// the sales incentive when Human Resource is in the program, and, when
    /// Accounting is in the program, the switch that posts every saved document at
    /// once and the account codes the postings use. Every account is a free text
    /// field that takes the account's code from Accounting > Chart of Accounts.
    ///
    /// Below them, when Accounting is in the program, the entries the module is
    /// waiting to post, "Post all now" to post them at once, and every voucher made
    /// so far, with the one that reverses it where one has been made.
    /// </summary>
    [Authorize(Policy = "PageAccess")]
    [Route("/point-of-sale/settings")]
    [PosSettingsPage.InteractiveNoPrerender]
    public class PosSettingsPage : PosViewPage
    {
        /// <summary>
        /// The one object the form edits in place: every box's change callback writes into it, and
        /// each load replaces it with a freshly read copy, which is how Undo discards unsaved
        /// edits.
        /// </summary>
        PosSettings settings = new();
        /// <summary>
        /// Filled only when the accounting service resolves; otherwise it stays empty and the
        /// postings section is not rendered at all.
        /// </summary>
        List<PosPendingItem> pending = new();
        List<PosPosting> postings = new();
        /// <summary>
        /// Problems reported by the last "Post all now". LoadDataAsync never touches this list, so
        /// it survives the reload that follows a post and stays on screen until the next post
        /// replaces it.
        /// </summary>
        List<string> problems = new();
        /// <summary>
        /// True while a post is running. It disables the "Post all now" button and makes
        /// PostAllAsync return at once.
        /// </summary>
        bool posting;

        /// <summary>
        /// Shows the page's feedback messages; every message goes through Toast below.
        /// </summary>
        [Inject] private IToastNotificationService Toasts { get; set; } = null!;

        /// <summary>The accounting service, or null when Accounting is not in the program.</summary>
        PosAccountingService? Books => Services.GetService<PosAccountingService>();

        /// <summary>
        /// Books resolves the service from Services on every access, so this check runs on each
        /// render that reads it.
        /// </summary>
        bool HasAccounting => Books is not null;
        /// <summary>
        /// Only the presence of the staff directory matters; this page never calls it and uses it
        /// only to decide whether to show the incentive box.
        /// </summary>
        bool HasStaff => Services.GetService<PosStaffDirectory>() is not null;

        /// <summary>What the chosen shift mode means, shown under the selector.</summary>
        string CounterModeHelp => CounterShifts.ModeOf(settings) switch
        {
            CounterMode.SingleCounter => "One cash drawer per location, nothing to set up: a shift opens on the location (Counter Shifts) and every bill made there goes on it, whoever bills. At the end the cash is counted and handed over.",
            CounterMode.MultipleCounters => "Several counters per location (set them up under Counters): each cashier opens their own shift on a counter, bills on it at that counter's location, and hands the cash over at the end.",
            _ => "No shifts: bills are saved without a shift and no cash is counted or handed over."
        };

        /// <summary>
        /// Render order is: a not-found page when the module is off; otherwise the title and
        /// header; then a skeleton while loading, or else the form, its Save and Undo buttons and,
        /// with Accounting, the postings section.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // With the module disabled, nothing else is rendered, not even the title.
            if (!Enabled)
            {
                builder.OpenComponent<NotFoundContent>(0);
                builder.CloseComponent();
                return;
            }

            builder.OpenComponent<PageTitle>(1);
            builder.AddAttribute(2, "ChildContent", new RenderFragment(title => title.AddContent(3, "POS Settings")));
            builder.CloseComponent();
            builder.OpenComponent<PageHeader>(5);
            builder.AddComponentParameter(6, "Title", "POS Settings");
            builder.CloseComponent();

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "p-3");
            builder.AddAttribute(10, "id", "posSettings");
            builder.AddAttribute(11, "data-vk-autofocus", "true");
            // While Loading is true, a single form skeleton takes the place of the form and
            // buttons, so no box is bound to settings before they are read.
            if (Loading)
            {
                builder.OpenComponent<Skeleton>(12);
                builder.AddComponentParameter(13, "Kind", Skeleton.SkeletonKind.Form);
                builder.AddComponentParameter(14, "Count", 1);
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<DxFormLayout>(15);
                builder.AddComponentParameter(16, "CssClass", "w-100 floating-form");
                builder.AddComponentParameter(17, "CaptionPosition", CaptionPosition.Horizontal);
                // The form's content comes from BuildForm, which writes into its own fragment
                // builder, so its sequence numbers do not clash with the ones used here.
                builder.AddAttribute(18, "ChildContent", new RenderFragment(BuildForm));
                builder.CloseComponent();

                builder.OpenElement(269, "div");
                builder.AddAttribute(270, "class", "d-flex gap-2 mt-3");
                builder.OpenComponent<DxButton>(271);
                builder.AddComponentParameter(272, "Text", "Save");
                builder.AddComponentParameter(273, "RenderStyle", ButtonRenderStyle.Primary);
                // Save validates and stores the settings; see SaveAsync.
                builder.AddComponentParameter(274, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
                builder.AddComponentParameter(275, "Id", "posSettingsSave");
                builder.AddComponentParameter(276, "CssClass", "save-btn");
                builder.AddComponentParameter(277, "data-vk-primary", "true");
                builder.AddComponentParameter(278, "title", "Save the settings (Ctrl+S)");
                builder.CloseComponent();
                builder.OpenComponent<DxButton>(280);
                builder.AddComponentParameter(281, "Text", "Undo");
                builder.AddComponentParameter(282, "RenderStyle", ButtonRenderStyle.Secondary);
                builder.AddComponentParameter(283, "RenderStyleMode", ButtonRenderStyleMode.Outline);
                // Undo calls LoadAsync, which reads the stored settings again and drops any edits
                // that were not saved.
                builder.AddComponentParameter(284, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
                builder.AddComponentParameter(285, "Id", "posSettingsUndo");
                builder.AddComponentParameter(286, "title", "Put back what was saved (Ctrl+R)");
                builder.CloseComponent();
                builder.CloseElement();

                // The pending and voucher lists are shown only when the accounting service
                // resolves, the same test that hides the Accounting group in the form.
                if (HasAccounting)
                {
                    BuildPostings(builder);
                }
            }
            builder.CloseElement();
        }

        /// <summary>The settings form: the shift mode, the incentive and the Accounting accounts.</summary>
        void BuildForm(RenderTreeBuilder form)
        {
            // The shift mode group is always shown, whichever other modules are in the program.
            form.OpenComponent<DxFormLayoutGroup>(19);
            form.AddComponentParameter(20, "Caption", "Counter shifts");
            form.AddComponentParameter(21, "ColSpanMd", 12);
            form.AddComponentParameter(22, "CssClass", "pos-settings-counters");
            form.AddAttribute(23, "ChildContent", new RenderFragment(group =>
            {
                group.OpenComponent<DxFormLayoutItem>(24);
                group.AddComponentParameter(25, "Caption", "Counters");
                group.AddComponentParameter(26, "ColSpanMd", 6);
                group.AddAttribute(27, "ChildContent", new RenderFragment<object>(_ => item =>
                {
                    item.OpenComponent<EnumComboBox<CounterMode>>(28);
                    // The shown value comes from CounterShifts.ModeOf(settings), not straight from
                    // settings.CounterMode, while a pick writes settings.CounterMode, so the box
                    // shows the mode as that helper reads it.
                    item.AddComponentParameter(29, "Value", CounterShifts.ModeOf(settings));
                    item.AddComponentParameter(30, "ValueChanged", EventCallback.Factory.Create<CounterMode>(this, picked => settings.CounterMode = picked));
                    item.AddComponentParameter(31, "ValueExpression", (Expression<Func<CounterMode>>)(() => settings.CounterMode));
                    item.AddComponentParameter(32, "InputId", "posCounterModeInput");
                    item.AddComponentParameter(33, "ValidationEnabled", false);
                    item.CloseComponent();
                    // The help text is evaluated from CounterModeHelp on every render, so it
                    // follows the mode as soon as a new one is picked, before anything is saved.
                    item.OpenElement(35, "div");
                    item.AddAttribute(36, "class", "form-text pos-settings-help");
                    item.AddAttribute(37, "id", "posCounterModeHelp");
                    item.AddContent(38, CounterModeHelp);
                    item.CloseElement();
                }));
                group.CloseComponent();
            }));
            form.CloseComponent();

            // The incentive group is rendered only when the staff directory resolves.
            if (HasStaff)
            {
                form.OpenComponent<DxFormLayoutGroup>(39);
                form.AddComponentParameter(40, "Caption", "Human Resource");
                form.AddComponentParameter(41, "ColSpanMd", 12);
                form.AddComponentParameter(42, "CssClass", "pos-settings-hr");
                form.AddAttribute(43, "ChildContent", new RenderFragment(group =>
                {
                    group.OpenComponent<DxFormLayoutItem>(44);
                    group.AddComponentParameter(45, "Caption", "Sales incentive %");
                    group.AddComponentParameter(46, "ColSpanMd", 6);
                    group.AddAttribute(47, "ChildContent", new RenderFragment<object>(_ => item =>
                    {
                        // Values are held between 0 and 100, and with AllowUserInput false only
                        // the spin buttons change them. "0.##" shows 12.5 as 12.5 and 10 as 10.
                        item.OpenComponent<DxSpinEdit<decimal>>(48);
                        item.AddComponentParameter(49, "MinValue", 0m);
                        item.AddComponentParameter(50, "MaxValue", 100m);
                        item.AddComponentParameter(51, "DisplayFormat", "0.##");
                        item.AddComponentParameter(52, "AllowUserInput", false);
                        item.AddComponentParameter(53, "InputId", "posIncentiveInput");
                        item.AddComponentParameter(54, "CssClass", "amount-field");
                        item.AddComponentParameter(55, "Value", settings.IncentivePercent);
                        item.AddComponentParameter(56, "ValueChanged", EventCallback.Factory.Create<decimal>(this, value => settings.IncentivePercent = value));
                        item.AddComponentParameter(57, "ValueExpression", (Expression<Func<decimal>>)(() => settings.IncentivePercent));
                        item.CloseComponent();
                        item.AddMarkupContent(59, "<div class=\"form-text pos-settings-help\" id=\"posIncentiveHelp\">Paid by the payroll run on each employee's sales of the month, before GST and less returns (Sales by Staff shows the figures). 0 = no incentive. A bill paid From salary is taken from the buyer's next salary.</div>");
                    }));
                    group.CloseComponent();
                }));
                form.CloseComponent();
            }

            if (HasAccounting)
            {
                form.OpenComponent<DxFormLayoutGroup>(60);
                form.AddComponentParameter(61, "Caption", "Accounting");
                form.AddComponentParameter(62, "ColSpanMd", 12);
                form.AddComponentParameter(63, "CssClass", "pos-settings-accounts");
                form.AddAttribute(64, "ChildContent", new RenderFragment(group =>
                {
                    group.OpenComponent<DxFormLayoutItem>(65);
                    group.AddComponentParameter(66, "ColSpanMd", 12);
                    group.AddAttribute(67, "ChildContent", new RenderFragment<object>(_ => item =>
                    {
                        // AutoPost is only stored here; this page does not itself post anything
                        // when it is on.
                        item.OpenComponent<DxCheckBox<bool>>(68);
                        item.AddComponentParameter(69, "InputId", "posAutoPostInput");
                        item.AddComponentParameter(70, "LabelPosition", LabelPosition.Left);
                        item.AddComponentParameter(71, "Checked", settings.AutoPost);
                        item.AddComponentParameter(72, "CheckedChanged", EventCallback.Factory.Create<bool>(this, value => settings.AutoPost = value));
                        item.AddComponentParameter(73, "CheckedExpression", (Expression<Func<bool>>)(() => settings.AutoPost));
                        item.AddAttribute(74, "ChildContent", new RenderFragment(label =>
                            label.AddContent(75, "Post every saved bill, return, stock inward, adjustment, collection and supplier payment to Accounting at once")));
                        item.CloseComponent();
                    }));
                    group.CloseComponent();

                    // Each account box gets a getter for its current text, a setter for the change
                    // callback, and an expression for the same field. Spans share the layout's
                    // 12-column row: the first eight boxes (span 3) fill two rows of four, the six
                    // tax boxes (span 2) fill one row, and the last three take 3 each.
                    AccountItem(group, 77, "Cash account", 3, "posCashCodeInput", () => settings.CashHeadCode, v => settings.CashHeadCode = v, () => settings.CashHeadCode);
                    // Only the bank box gets a null text. That leaves it without the
                    // required-field style (see AccountItem) and shows the hint while it is empty.
                    AccountItem(group, 88, "Bank account", 3, "posBankCodeInput", () => settings.BankHeadCode, v => settings.BankHeadCode = v, () => settings.BankHeadCode, "#empty = the only bank account");
                    AccountItem(group, 99, "Customers (receivable)", 3, "posReceivableCodeInput", () => settings.ReceivableHeadCode, v => settings.ReceivableHeadCode = v, () => settings.ReceivableHeadCode);
                    AccountItem(group, 110, "Suppliers (payable)", 3, "posPayableCodeInput", () => settings.PayableHeadCode, v => settings.PayableHeadCode = v, () => settings.PayableHeadCode);
                    AccountItem(group, 121, "Sales", 3, "posSalesCodeInput", () => settings.SalesHeadCode, v => settings.SalesHeadCode = v, () => settings.SalesHeadCode);
                    AccountItem(group, 132, "Sales returns", 3, "posSalesReturnCodeInput", () => settings.SalesReturnHeadCode, v => settings.SalesReturnHeadCode = v, () => settings.SalesReturnHeadCode);
                    AccountItem(group, 143, "Purchases", 3, "posPurchasesCodeInput", () => settings.PurchasesHeadCode, v => settings.PurchasesHeadCode = v, () => settings.PurchasesHeadCode);
                    AccountItem(group, 154, "Stock loss and gain", 3, "posStockLossCodeInput", () => settings.StockLossHeadCode, v => settings.StockLossHeadCode = v, () => settings.StockLossHeadCode);
                    AccountItem(group, 165, "Output CGST", 2, "posOutCgstCodeInput", () => settings.OutputCgstHeadCode, v => settings.OutputCgstHeadCode = v, () => settings.OutputCgstHeadCode);
                    AccountItem(group, 176, "Output SGST", 2, "posOutSgstCodeInput", () => settings.OutputSgstHeadCode, v => settings.OutputSgstHeadCode = v, () => settings.OutputSgstHeadCode);
                    AccountItem(group, 187, "Output IGST", 2, "posOutIgstCodeInput", () => settings.OutputIgstHeadCode, v => settings.OutputIgstHeadCode = v, () => settings.OutputIgstHeadCode);
                    AccountItem(group, 198, "Input CGST", 2, "posInCgstCodeInput", () => settings.InputCgstHeadCode, v => settings.InputCgstHeadCode = v, () => settings.InputCgstHeadCode);
                    AccountItem(group, 209, "Input SGST", 2, "posInSgstCodeInput", () => settings.InputSgstHeadCode, v => settings.InputSgstHeadCode = v, () => settings.InputSgstHeadCode);
                    AccountItem(group, 220, "Input IGST", 2, "posInIgstCodeInput", () => settings.InputIgstHeadCode, v => settings.InputIgstHeadCode = v, () => settings.InputIgstHeadCode);
                    AccountItem(group, 231, "Round off", 3, "posRoundOffCodeInput", () => settings.RoundOffHeadCode, v => settings.RoundOffHeadCode = v, () => settings.RoundOffHeadCode);
                    AccountItem(group, 242, "Other tax / charges", 3, "posOtherChargesCodeInput", () => settings.OtherChargesHeadCode, v => settings.OtherChargesHeadCode = v, () => settings.OtherChargesHeadCode);
                    AccountItem(group, 253, "Staff purchases (from salary)", 3, "posStaffCodeInput", () => settings.StaffRecoveryHeadCode, v => settings.StaffRecoveryHeadCode = v, () => settings.StaffRecoveryHeadCode);

                    // A full-width item that carries only the help text under the account boxes.
                    group.OpenComponent<DxFormLayoutItem>(264);
                    group.AddComponentParameter(265, "ColSpanMd", 12);
                    group.AddAttribute(266, "ChildContent", new RenderFragment<object>(_ => item =>
                        item.AddMarkupContent(267, "<div class=\"form-text pos-settings-help mt-0\" id=\"posAccountsHelp\">Each box takes the account's code from Accounting &gt; Chart of Accounts. An account under one of the codes first shown here is made in the books at the first posting if it is not there.</div>")));
                    group.CloseComponent();
                }));
                form.CloseComponent();
            }
        }

        /// <summary>One account box of the Accounting group: the account's code as free text.</summary>
        void AccountItem(RenderTreeBuilder builder, int sequence, string caption, int span, string inputId,
            Func<string> value, Action<string> set, Expression<Func<string>> field, string? nullText = null)
        {
            // The region gives each call its own sequence space. The inner numbers 0 to 10 can
            // then repeat across all seventeen calls, and only the outer sequence passed in has to
            // differ per box.
            builder.OpenRegion(sequence);
            builder.OpenComponent<DxFormLayoutItem>(0);
            builder.AddComponentParameter(1, "Caption", caption);
            builder.AddComponentParameter(2, "ColSpanMd", span);
            builder.AddAttribute(3, "ChildContent", new RenderFragment<object>(_ => box =>
            {
                box.OpenComponent<DxTextBox>(4);
                box.AddComponentParameter(5, "InputId", inputId);
                // Every box without a null text is styled as required. A box with a null text
                // shows that hint instead. The two branches use different sequence numbers so the
                // diff never mistakes one attribute for the other.
                if (nullText is null) box.AddComponentParameter(6, "CssClass", "required-field");
                else box.AddComponentParameter(7, "NullText", nullText);
                // value() is read each time the fragment renders, so the box shows the current
                // field of settings, including a copy freshly loaded after Undo or Save.
                box.AddComponentParameter(8, "Text", value());
                // The setter writes into settings, the object SaveAsync later checks and stores;
                // nothing is written to the database here.
                box.AddComponentParameter(9, "TextChanged", EventCallback.Factory.Create<string>(this, set));
                box.AddComponentParameter(10, "TextExpression", field);
                box.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>The entries the module is waiting to post, and every voucher made so far.</summary>
        void BuildPostings(RenderTreeBuilder builder)
        {
            // Sequence 287 is above every number BuildRenderTree uses, and the region lets the
            // numbers inside restart from 0.
            builder.OpenRegion(287);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "d-flex align-items-center gap-3 mt-4 mb-2 flex-wrap");
            builder.AddMarkupContent(2, "<strong>Waiting to be posted</strong>");
            builder.OpenComponent<StatusBadge>(3);
            // With no pending entries the badge is Ok and reads "Nothing waiting". With 1 it reads
            // "1 entry" and with 3 "3 entries", both in the Warn tone.
            builder.AddComponentParameter(4, "Tone", pending.Count > 0 ? BadgeTone.Warn : BadgeTone.Ok);
            builder.AddComponentParameter(5, "Text", pending.Count == 0 ? "Nothing waiting" : $"{pending.Count} entr{(pending.Count == 1 ? "y" : "ies")}");
            builder.AddComponentParameter(6, "Id", "posPendingCount");
            builder.CloseComponent();
            builder.OpenComponent<DxButton>(7);
            builder.AddComponentParameter(8, "Text", "Post all now");
            builder.AddComponentParameter(9, "RenderStyle", ButtonRenderStyle.Primary);
            builder.AddComponentParameter(10, "RenderStyleMode", ButtonRenderStyleMode.Outline);
            builder.AddComponentParameter(11, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, PostAllAsync));
            // Enabled only when something is waiting and no post is running, so a second click
            // cannot start a second post; PostAllAsync checks the same flag as well.
            builder.AddComponentParameter(12, "Enabled", pending.Count > 0 && !posting);
            builder.AddComponentParameter(13, "Id", "posPostAll");
            builder.AddComponentParameter(14, "CssClass", "ms-auto");
            builder.CloseComponent();
            builder.CloseElement();

            // The problem box is shown only after a post that left problems, because only
            // PostAllAsync fills the list.
            if (problems.Count > 0)
            {
                builder.OpenElement(15, "div");
                builder.AddAttribute(16, "class", "alert alert-warning py-2 small");
                builder.AddAttribute(17, "id", "posPostingProblems");
                // At most eight problems are listed. With 11 problems, eight lines are shown and
                // the block below adds "... and 3 more."
                foreach (var problem in problems.Take(8))
                {
                    builder.OpenElement(18, "div");
                    builder.AddContent(19, problem);
                    builder.CloseElement();
                }
                if (problems.Count > 8)
                {
                    builder.OpenElement(20, "div");
                    builder.AddContent(21, "... and ");
                    builder.AddContent(22, problems.Count - 8);
                    builder.AddContent(23, " more.");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            // The pending grid is left out entirely when nothing is waiting, so the badge alone
            // reports that case.
            if (pending.Count > 0)
            {
                builder.OpenComponent<StandardGrid<PosPendingItem>>(24);
                builder.AddComponentParameter(25, "Items", pending);
                // The grid's refresh reloads the whole page through LoadAsync, so the settings
                // form is read again as well.
                builder.AddComponentParameter(26, "OnRefresh", EventCallback.Factory.Create(this, LoadAsync));
                builder.AddComponentParameter(27, "FocusedRowEnabled", false);
                // The search text joins serial, kind label and state, so a search matches any of
                // the three visible text columns.
                builder.AddComponentParameter(28, "SearchText", new Func<PosPendingItem, string>(r => $"{r.Serial} {r.KindLabel} {r.State}"));
                builder.AddAttribute(29, "Columns", new RenderFragment(columns =>
                {
                    columns.OpenComponent<DateColumn>(0);
                    columns.AddComponentParameter(1, "VisibleIndex", 0);
                    columns.AddComponentParameter(2, "FieldName", "Date");
                    columns.CloseComponent();
                    columns.OpenComponent<DxGridDataColumn>(3);
                    columns.AddComponentParameter(4, "VisibleIndex", 1);
                    columns.AddComponentParameter(5, "FieldName", "Serial");
                    columns.AddComponentParameter(6, "Caption", "Document");
                    columns.AddComponentParameter(7, "Width", "130px");
                    columns.CloseComponent();
                    columns.OpenComponent<DxGridDataColumn>(8);
                    columns.AddComponentParameter(9, "VisibleIndex", 2);
                    columns.AddComponentParameter(10, "FieldName", "KindLabel");
                    columns.AddComponentParameter(11, "Caption", "What");
                    columns.AddComponentParameter(12, "MinWidth", 200);
                    columns.CloseComponent();
                    columns.OpenComponent<AmountColumn>(13);
                    columns.AddComponentParameter(14, "VisibleIndex", 3);
                    columns.AddComponentParameter(15, "FieldName", "Amount");
                    columns.AddComponentParameter(16, "Width", "140px");
                    columns.CloseComponent();
                    columns.OpenComponent<DxGridDataColumn>(17);
                    columns.AddComponentParameter(18, "VisibleIndex", 4);
                    columns.AddComponentParameter(19, "FieldName", "State");
                    columns.AddComponentParameter(20, "Caption", "Why it waits");
                    columns.AddComponentParameter(21, "MinWidth", 220);
                    columns.CloseComponent();
                }));
                builder.CloseComponent();
            }

            // The vouchers heading is always shown; an empty-state message replaces the grid when
            // there are no postings.
            builder.AddMarkupContent(30, "<div class=\"mt-4 mb-2\"><strong>Vouchers made</strong></div>");
            if (postings.Count == 0)
            {
                builder.OpenComponent<EmptyState>(31);
                builder.AddComponentParameter(32, "Text", "Nothing has been posted to Accounting yet.");
                builder.AddComponentParameter(33, "Id", "posPostingsEmpty");
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<StandardGrid<PosPosting>>(34);
                builder.AddComponentParameter(35, "Items", postings);
                builder.AddComponentParameter(36, "OnRefresh", EventCallback.Factory.Create(this, LoadAsync));
                builder.AddComponentParameter(37, "FocusedRowEnabled", false);
                // The search text adds the kind label computed by PosBooks.KindLabel, because the
                // What column has no field of its own to search.
                builder.AddComponentParameter(38, "SearchText", new Func<PosPosting, string>(r => $"{r.SourceSerial} {r.VoucherNumber} {PosBooks.KindLabel(r.SourceKind)}"));
                builder.AddAttribute(39, "Columns", new RenderFragment(columns =>
                {
                    columns.OpenComponent<DateColumn>(0);
                    columns.AddComponentParameter(1, "VisibleIndex", 0);
                    columns.AddComponentParameter(2, "FieldName", "VoucherDate");
                    columns.AddComponentParameter(3, "Caption", "Date");
                    columns.CloseComponent();
                    columns.OpenComponent<DxGridDataColumn>(4);
                    columns.AddComponentParameter(5, "VisibleIndex", 1);
                    columns.AddComponentParameter(6, "FieldName", "SourceSerial");
                    columns.AddComponentParameter(7, "Caption", "Document");
                    columns.AddComponentParameter(8, "Width", "130px");
                    columns.CloseComponent();
                    columns.OpenComponent<DxGridDataColumn>(9);
                    columns.AddComponentParameter(10, "VisibleIndex", 2);
                    columns.AddComponentParameter(11, "Caption", "What");
                    columns.AddComponentParameter(12, "MinWidth", 200);
                    columns.AddComponentParameter(13, "AllowSort", false);
                    // The What column has no FieldName; its text is computed per row from
                    // SourceKind, which is why sorting is turned off for it.
                    columns.AddAttribute(14, "CellDisplayTemplate", new RenderFragment<GridDataColumnCellDisplayTemplateContext>(cell => text =>
                        text.AddContent(15, PosBooks.KindLabel(((PosPosting)cell.DataItem).SourceKind))));
                    columns.CloseComponent();
                    columns.OpenComponent<DxGridDataColumn>(16);
                    columns.AddComponentParameter(17, "VisibleIndex", 3);
                    columns.AddComponentParameter(18, "FieldName", "VoucherNumber");
                    columns.AddComponentParameter(19, "Caption", "Voucher");
                    columns.AddComponentParameter(20, "Width", "130px");
                    columns.CloseComponent();
                    columns.OpenComponent<DxGridDataColumn>(21);
                    columns.AddComponentParameter(22, "VisibleIndex", 4);
                    columns.AddComponentParameter(23, "FieldName", "YearName");
                    columns.AddComponentParameter(24, "Caption", "Year");
                    columns.AddComponentParameter(25, "Width", "110px");
                    columns.CloseComponent();
                    columns.OpenComponent<AmountColumn>(26);
                    columns.AddComponentParameter(27, "VisibleIndex", 5);
                    columns.AddComponentParameter(28, "FieldName", "Amount");
                    columns.AddComponentParameter(29, "Width", "140px");
                    columns.CloseComponent();
                    columns.OpenComponent<DxGridDataColumn>(30);
                    columns.AddComponentParameter(31, "VisibleIndex", 6);
                    columns.AddComponentParameter(32, "Caption", "Status");
                    columns.AddComponentParameter(33, "Width", "190px");
                    columns.AddComponentParameter(34, "AllowSort", false);
                    columns.AddAttribute(35, "CellDisplayTemplate", new RenderFragment<GridDataColumnCellDisplayTemplateContext>(cell => badge =>
                    {
                        var p = (PosPosting)cell.DataItem;
                        badge.OpenComponent<StatusBadge>(36);
                        // Any status other than Posted is shown in the Danger tone as "Reversed
                        // by" plus the reversal voucher number.
                        badge.AddComponentParameter(37, "Tone", p.Status == PosPostingStatus.Posted ? BadgeTone.Ok : BadgeTone.Danger);
                        badge.AddComponentParameter(38, "Text", p.Status == PosPostingStatus.Posted ? "Posted" : "Reversed by " + p.ReversalVoucherNumber);
                        badge.CloseComponent();
                    }));
                    columns.CloseComponent();
                }));
                builder.CloseComponent();
            }
            builder.CloseRegion();
        }

        protected override async Task LoadDataAsync(PointOfSaleDbContext context)
        {
            // The settings are read whether or not Accounting is present, so the form always has a
            // settings object to bind to.
            settings = await PosBooks.SettingsAsync(context);
            // The pattern match keeps the single instance resolved here, so both calls below go to
            // the same service object.
            if (Books is PosAccountingService books)
            {
                pending = await books.PendingAsync();
                // Whatever list this call returns for the argument 500 becomes the voucher grid's
                // items.
                postings = await books.PostingsAsync(500);
            }
        }

        async Task SaveAsync()
        {
            // The settings are checked before any context is opened. With problems, at most the
            // first three are joined into one Danger toast, nothing is saved, and the edits stay
            // on screen to be corrected.
            var faults = PosBooks.SettingsProblems(settings);
            if (faults.Count > 0)
            {
                Toast(string.Join(" ", faults.Take(3)), ToastRenderStyle.Danger);
                return;
            }
            // The context belongs to this method. It is disposed in finally even when the save
            // throws, and in that case the exception goes on past the success toast and the
            // reload.
            var context = await DbFactory.CreateDbContextAsync();
            try { await PosBooks.SaveSettingsAsync(context, settings); }
            finally { await context.DisposeAsync(); }
            Toast("POS Settings saved.", ToastRenderStyle.Success);
            // Reloading after the save replaces settings with the stored copy, so the form shows
            // what was actually saved.
            await LoadAsync();
        }

        /// <summary>"Post all now": posts every waiting entry and lists what could not be posted.</summary>
        async Task PostAllAsync()
        {
            // The flag is set before the first await, so a second click arriving while this post
            // runs returns here. It also returns when Accounting is not present.
            if (Books is not PosAccountingService books || posting) return;
            posting = true;
            try
            {
                // The signed-in user is looked up first and handed to the service along with the
                // post request.
                var result = await books.PostPendingAsync(await SignedInUserAsync());
                // The problem list is replaced, not appended to, so only the latest post's
                // problems are shown.
                problems = result.Problems;
                // With created accounts A and B this yields " Accounts made: A, B.", and an empty
                // string when none were made.
                var made = result.CreatedAccounts.Count > 0 ? " Accounts made: " + string.Join(", ", result.CreatedAccounts) + "." : string.Empty;
                // With four posted, one reversed and no problems the message reads "4 voucher(s)
                // posted, 1 reversed." in the Success style. Each problem adds a "could not be
                // posted" clause and the Warning style.
                Toast(
                    $"{result.Posted.Count} voucher(s) posted, {result.Reversed.Count} reversed"
                    + (result.Ok ? "." : $"; {result.Problems.Count} could not be posted - see below.") + made,
                    result.Ok ? ToastRenderStyle.Success : ToastRenderStyle.Warning);
            }
            finally { posting = false; }
            // The reload runs after the flag is cleared, so the button's enabled state is
            // recomputed from the new pending count. If the post threw, finally still clears the
            // flag, but the reload is skipped.
            await LoadAsync();
        }

        /// <summary>
        /// Success toasts last 4 seconds and every other style lasts 9, so failures stay readable
        /// for longer.
        /// </summary>
        void Toast(string text, ToastRenderStyle style) =>
            Toasts.ShowToast(new ToastOptions { Title = "POS Settings", Text = text, RenderStyle = style, DisplayTime = System.TimeSpan.FromSeconds(style == ToastRenderStyle.Success ? 4 : 9) });

        /// <summary>Renders the page interactively, without prerendering.</summary>
        private sealed class InteractiveNoPrerenderAttribute : RenderModeAttribute
        {
            /// <summary>
            /// This nested attribute is the one placed on the class as
            /// [PosSettingsPage.InteractiveNoPrerender], and the only thing it supplies is this
            /// render mode.
            /// </summary>
            public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
        }
    }
}
