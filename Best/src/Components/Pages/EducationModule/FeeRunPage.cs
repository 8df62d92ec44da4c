/*
 * Generates fee invoices for a school from one Blazor page that builds its form by hand with
 * RenderTreeBuilder, offering four runs: every instalment due now across all classes, one class's
 * instalment, one examination's fee, and one month's hostel fees. OnStartAsync sets the default
 * year and dates, and LoadDataAsync fills the exam list, the picked class's fee structure, its
 * student count and the due-now rows that the render methods read. The year and class pickers call
 * LoadAsync again after storing their pick, while the exam picker only recomputes its due date.
 * Each button goes through RunAsync, which uses the busy flag to refuse overlapping runs and runs
 * the generator in a fresh database context. It then hands over to PostAsync to post to Accounting
 * when automatic posting is on, shows a toast, and reloads. The page fields are shared state: the
 * inputs write them, the render methods display them, and the generator lambdas read them at click
 * time.
 */
using Best.Core.Components;
using Best.Core.Components.Entry;
using Best.Core.Components.Layout;
using Best.Core.Components.Pages;
using Best.Core.Data;
using Best.Core.Entry;
using Best.EducationAccounting;

using DevExpress.Blazor;

using Education.Data;
using Education.Models;
using Education.Services;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

using Best.Controls;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Best.Components.Pages.EducationModule;

/// <summary>
/// Fee Run: makes fee invoices, one per student who does not have it yet - every instalment due now, the instalment of
/// one class picked, the fee of an examination and the hostel fees of a month. New invoices wait Pending to post and are
/// posted to Accounting when automatic posting is on.
/// </summary>
[Authorize(Policy = "PageAccess")]
[Route("/education/fee-run")]
[FeeRunPage.InteractiveNoPrerender]
public class FeeRunPage : EduViewPage
{
    /// <summary>
    /// Active fee structure rows of the picked year and class, with FeeCategory loaded for the
    /// grid's Code and Name columns; LoadDataAsync leaves it empty while either pick is 0.
    /// </summary>
    private List<Education.Models.FeeStructure> structure = [];
    /// <summary>
    /// Picked academic year; 0 means none. OnStartAsync sets it to CurrentYearId, and
    /// YearChangedAsync replaces it and reloads.
    /// </summary>
    private int yearId;
    /// <summary>
    /// Picked class; 0 means none, which is its value until the user picks one, so the class
    /// summary and grid stay hidden at first.
    /// </summary>
    private int classId;
    /// <summary>
    /// Optional instalment label passed to FeeRules.GenerateAsync exactly as typed; only the
    /// summary line trims it or shows "none" when it is blank.
    /// </summary>
    private string? period;
    /// <summary>
    /// Invoice date of the class run; it is also the minimum and the default of the class due-date
    /// picker.
    /// </summary>
    private DateTime invoiceDate;
    /// <summary>
    /// Null is passed through to FeeRules.GenerateAsync, and the picker's prompt tells the user
    /// that the fee structure supplies the due date then.
    /// </summary>
    private DateTime? dueDate;
    /// <summary>
    /// Display only: students with Studying status in the picked class and year, or 0 while either
    /// pick is missing.
    /// </summary>
    private int studentCount;
    /// <summary>
    /// Picked examination; 0 means none. LoadDataAsync resets it to 0 when the exam no longer
    /// appears in the reloaded list.
    /// </summary>
    private int examId;
    /// <summary>
    /// Invoice date of the exam run; ExamChanged uses it as the floor of the exam due date.
    /// </summary>
    private DateTime examInvoiceDate;
    private DateTime examDueDate;
    /// <summary>
    /// True while RunAsync is working. It disables all four buttons and makes a repeated click
    /// return at once.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Set at the end of the first LoadDataAsync. After that the skeleton is not shown again during
    /// reloads, so the form and what the user typed stay on screen.
    /// </summary>
    private bool started;
    /// <summary>
    /// Free-text month label that is passed to HostelRules.GenerateFeesAsync. It defaults to the
    /// current month written as English month name and year, and the hostel button is disabled
    /// while it is blank.
    /// </summary>
    private string? hostelMonth;
    private DateTime hostelInvoiceDate;
    private DateTime hostelDueDate;
    /// <summary>
    /// Active examinations with a fee above zero, newest start first; the exam picker lists these
    /// and PickedExam searches them.
    /// </summary>
    private List<Exam> exams = [];

    // The instalments due now across all classes, each with what it charges.
    private List<DueRow> dues = [];

    /// <summary>
    /// Each instalment waiting to be made and what it would charge.
    /// </summary>
    public sealed record DueRow(string ClassName, string Charged, string Period, DateTime DueDate, decimal Amount,
        int ToInvoice, int Students);

    /// <summary>Shows the outcome of a run.</summary>
    [Inject] private IToastNotificationService Toasts { get; set; } = default!;

    /// <summary>The page renders interactively, without prerendering.</summary>
    private sealed class InteractiveNoPrerenderAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
    }

    /// <summary>
    /// Hand-built render: each frame has a fixed sequence literal, so Blazor's diffing can match
    /// frames across renders; new frames need new, unused numbers rather than renumbering.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // When the base page reports the module disabled, only the not-found content renders and
        // nothing else is built.
        if (!Enabled)
        {
            builder.OpenComponent<NotFoundContent>(0);
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<PageTitle>(1);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(title => title.AddContent(3, "Fee Run")));
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(5);
        builder.AddComponentParameter(6, "Title", "Fee Run");
        builder.CloseComponent();

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "p-3");
        builder.AddAttribute(10, "id", "feeRunPage");
        builder.AddAttribute(11, "data-vk-autofocus", "true");
        // The skeleton shows only while the first load is running. Later reloads keep the form
        // because started stays true.
        if (Loading && !started)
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
            builder.AddComponentParameter(17, "CaptionPosition", CaptionPosition.Vertical);
            builder.AddAttribute(18, "ChildContent", (RenderFragment)(layout =>
            {
                BuildDueGroup(layout);
                BuildClassGroup(layout);
                BuildExamGroup(layout);
                // The hostel group needs both the hostel and the hostel-fee settings on; the other
                // three groups always render.
                if (Settings.HostelsEnabled && Settings.HostelFeesEnabled)
                {
                    BuildHostelGroup(layout);
                }
            }));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    /// <summary>The instalments due now, with one button to make them all.</summary>
    private void BuildDueGroup(RenderTreeBuilder layout)
    {
        layout.OpenComponent<DxFormLayoutGroup>(19);
        layout.AddComponentParameter(20, "Caption", "Fees due now");
        layout.AddComponentParameter(21, "ColSpanMd", 12);
        layout.AddComponentParameter(22, "CssClass", "edu-fee-run-due");
        layout.AddAttribute(23, "ChildContent", (RenderFragment)(group =>
        {
            group.OpenComponent<DxFormLayoutItem>(24);
            group.AddComponentParameter(25, "ColSpanMd", 12);
            group.AddAttribute(26, "ChildContent", (RenderFragment<object>)(_ => item =>
            {
                // With no due rows the group shows only an empty-state note, with no button and no
                // grid.
                if (dues.Count == 0)
                {
                    item.OpenComponent<EmptyState>(27);
                    item.AddComponentParameter(28, "Text", "No fee instalment is due to be invoiced.");
                    item.AddComponentParameter(29, "Id", "feeRunNothingDue");
                    item.CloseComponent();
                    return;
                }

                item.OpenElement(30, "div");
                item.AddAttribute(31, "class", "d-flex align-items-center gap-3 flex-wrap mb-2");
                item.OpenElement(32, "p");
                item.AddAttribute(33, "class", "small text-muted mb-0 flex-grow-1");
                item.AddAttribute(34, "id", "feeRunDueHint");
                item.AddMarkupContent(35, "From the fee structure of the current year: a monthly fee each month, a quarterly fee each quarter, an annual or one time fee once. An instalment is listed from ");
                // The lead time in the hint is a fixed number written here; the rows themselves
                // come from FeeRules.DueNowAsync, and this text does not read its value from
                // there.
                item.AddContent(36, 15);
                item.AddMarkupContent(37, " days before its due date until every student of the class has its invoice.");
                item.CloseElement();

                item.OpenComponent<DxButton>(39);
                item.AddComponentParameter(40, "Text", "Make all that are due");
                item.AddComponentParameter(41, "RenderStyle", ButtonRenderStyle.Primary);
                // The button calls MakeDueInvoicesAsync, which runs FeeRules.GenerateDueAsync for
                // today through RunAsync.
                item.AddComponentParameter(42, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, MakeDueInvoicesAsync));
                item.AddComponentParameter(43, "Enabled", !busy);
                item.AddComponentParameter(44, "Id", "feeRunMakeDue");
                item.AddComponentParameter(45, "title", "Make the invoices of every instalment listed - each with the fees charged that often; students who have the invoice are skipped");
                item.CloseComponent();
                item.CloseElement();

                item.OpenComponent<StandardGrid<DueRow>>(47);
                // LoadDataAsync assigns a new list to dues instead of changing the old one, so
                // each render after a reload hands the grid a new instance.
                item.AddComponentParameter(48, "Items", (IReadOnlyList<DueRow>)dues);
                // The grid's refresh reloads all page data, not only this grid.
                item.AddComponentParameter(49, "OnRefresh", EventCallback.Factory.Create(this, LoadAsync));
                item.AddComponentParameter(50, "FocusedRowEnabled", false);
                // Search matches on class name, instalment period and the frequency label
                // together; for example, typing a class name finds every instalment of that class.
                item.AddComponentParameter(51, "SearchText", new Func<DueRow, string>(d => $"{d.ClassName} {d.Period} {d.Charged}"));
                item.AddAttribute(52, "Columns", (RenderFragment)(columns =>
                {
                    columns.OpenComponent<DxGridDataColumn>(53);
                    columns.AddComponentParameter(54, "VisibleIndex", 0);
                    columns.AddComponentParameter(55, "FieldName", "ClassName");
                    columns.AddComponentParameter(56, "Caption", "Class");
                    columns.AddComponentParameter(57, "MinWidth", 160);
                    columns.CloseComponent();

                    columns.OpenComponent<DxGridDataColumn>(59);
                    columns.AddComponentParameter(60, "VisibleIndex", 1);
                    columns.AddComponentParameter(61, "FieldName", "Charged");
                    columns.AddComponentParameter(62, "Caption", "Charged");
                    columns.AddComponentParameter(63, "Width", "130px");
                    columns.CloseComponent();

                    columns.OpenComponent<DxGridDataColumn>(65);
                    columns.AddComponentParameter(66, "VisibleIndex", 2);
                    columns.AddComponentParameter(67, "FieldName", "Period");
                    columns.AddComponentParameter(68, "Caption", "Instalment");
                    columns.AddComponentParameter(69, "MinWidth", 160);
                    columns.CloseComponent();

                    columns.OpenComponent<DateColumn>(71);
                    columns.AddComponentParameter(72, "VisibleIndex", 3);
                    columns.AddComponentParameter(73, "FieldName", "DueDate");
                    columns.AddComponentParameter(74, "Caption", "Due");
                    columns.CloseComponent();

                    columns.OpenComponent<AmountColumn>(76);
                    columns.AddComponentParameter(77, "VisibleIndex", 4);
                    columns.AddComponentParameter(78, "FieldName", "Amount");
                    // Amount is one student's charge for that instalment before any concession,
                    // not the total of the row's students.
                    columns.AddComponentParameter(79, "Caption", "Each (before concession)");
                    columns.AddComponentParameter(80, "Width", "190px");
                    columns.CloseComponent();

                    columns.OpenComponent<DxGridDataColumn>(82);
                    columns.AddComponentParameter(83, "VisibleIndex", 5);
                    columns.AddComponentParameter(84, "FieldName", "ToInvoice");
                    columns.AddComponentParameter(85, "Caption", "Students to invoice");
                    columns.AddComponentParameter(86, "Width", "170px");
                    columns.AddComponentParameter(87, "TextAlignment", GridTextAlignment.Right);
                    columns.CloseComponent();

                    columns.OpenComponent<DxGridDataColumn>(89);
                    columns.AddComponentParameter(90, "VisibleIndex", 6);
                    columns.AddComponentParameter(91, "FieldName", "Students");
                    columns.AddComponentParameter(92, "Caption", "On the rolls");
                    columns.AddComponentParameter(93, "Width", "120px");
                    columns.AddComponentParameter(94, "TextAlignment", GridTextAlignment.Right);
                    columns.CloseComponent();
                }));
                item.CloseComponent();
            }));
            group.CloseComponent();
        }));
        layout.CloseComponent();
    }

    /// <summary>One class and instalment: the picks, what the fee structure charges and the button.</summary>
    private void BuildClassGroup(RenderTreeBuilder layout)
    {
        layout.OpenComponent<DxFormLayoutGroup>(96);
        layout.AddComponentParameter(97, "Caption", "Class fees");
        layout.AddComponentParameter(98, "ColSpanMd", 12);
        layout.AddComponentParameter(99, "CssClass", "edu-fee-run-class");
        layout.AddAttribute(100, "ChildContent", (RenderFragment)(group =>
        {
            group.OpenComponent<DxFormLayoutItem>(101);
            group.AddComponentParameter(102, "Caption", "Academic year");
            group.AddComponentParameter(103, "ColSpanMd", 3);
            group.AddAttribute(104, "ChildContent", (RenderFragment<object>)(_ => item =>
                AddComboBox(item, 105, YearChoices, yearId, EventCallback.Factory.Create<int>(this, YearChangedAsync),
                    "feeRunYearInput", "#pick the year")));
            group.CloseComponent();

            group.OpenComponent<DxFormLayoutItem>(120);
            group.AddComponentParameter(121, "Caption", "Class");
            group.AddComponentParameter(122, "ColSpanMd", 3);
            group.AddAttribute(123, "ChildContent", (RenderFragment<object>)(_ => item =>
                AddComboBox(item, 124, ClassChoices, classId, EventCallback.Factory.Create<int>(this, ClassChangedAsync),
                    "feeRunClassInput", "#pick the class")));
            group.CloseComponent();

            group.OpenComponent<DxFormLayoutItem>(139);
            group.AddComponentParameter(140, "Caption", "Period");
            group.AddComponentParameter(141, "ColSpanMd", 2);
            group.AddAttribute(142, "ChildContent", (RenderFragment<object>)(_ => item =>
            {
                item.OpenComponent<DxTextBox>(143);
                item.AddComponentParameter(144, "InputId", "feeRunPeriodInput");
                item.AddComponentParameter(145, "NullText", "#Term 1, June - optional");
                item.AddComponentParameter(146, "ValidationEnabled", (bool?)false);
                item.AddComponentParameter(147, "Text", period);
                // Typing only stores the text; EventCallback re-renders the page, so the summary's
                // Period updates without a reload.
                item.AddComponentParameter(148, "TextChanged", EventCallback.Factory.Create<string>(this, value => period = value));
                item.AddComponentParameter(149, "TextExpression", (Expression<Func<string?>>)(() => period));
                item.CloseComponent();
            }));
            group.CloseComponent();

            group.OpenComponent<DxFormLayoutItem>(151);
            group.AddComponentParameter(152, "Caption", "Invoice date");
            group.AddComponentParameter(153, "ColSpanMd", 2);
            group.AddAttribute(154, "ChildContent", (RenderFragment<object>)(_ => item =>
            {
                item.OpenComponent<AppDateEdit<DateTime>>(155);
                item.AddComponentParameter(156, "InputId", "feeRunInvoiceDateInput");
                item.AddComponentParameter(157, "Required", (bool?)true);
                item.AddComponentParameter(158, "Date", invoiceDate);
                // Changing the invoice date does not change a due date already chosen; it only
                // moves the due picker's minimum and default.
                item.AddComponentParameter(159, "DateChanged", EventCallback.Factory.Create<DateTime>(this, value => invoiceDate = value));
                item.AddComponentParameter(160, "DateExpression", (Expression<Func<DateTime>>)(() => invoiceDate));
                item.CloseComponent();
            }));
            group.CloseComponent();

            group.OpenComponent<DxFormLayoutItem>(162);
            group.AddComponentParameter(163, "Caption", "Due date");
            group.AddComponentParameter(164, "ColSpanMd", 2);
            group.AddAttribute(165, "ChildContent", (RenderFragment<object>)(_ => item =>
            {
                item.OpenComponent<AppDateEdit<DateTime?>>(166);
                item.AddComponentParameter(167, "InputId", "feeRunDueDateInput");
                item.AddComponentParameter(168, "NullText", "#empty = from the fee structure");
                // The due picker cannot go earlier than the invoice date, and an empty picker
                // opens on the invoice date.
                item.AddComponentParameter(169, "MinDate", (DateTime?)invoiceDate);
                item.AddComponentParameter(170, "DefaultDate", (DateTime?)invoiceDate);
                item.AddComponentParameter(171, "Date", dueDate);
                item.AddComponentParameter(172, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, value => dueDate = value));
                item.AddComponentParameter(173, "DateExpression", (Expression<Func<DateTime?>>)(() => dueDate));
                item.CloseComponent();
            }));
            group.CloseComponent();

            group.OpenComponent<DxFormLayoutItem>(175);
            group.AddComponentParameter(176, "ColSpanMd", 12);
            group.AddAttribute(177, "ChildContent", (RenderFragment<object>)(_ => item =>
            {
                // Nothing can be shown until both picks exist, because LoadDataAsync only queries
                // the structure and the students when both ids are non-zero.
                if (classId == 0 || yearId == 0)
                {
                    item.OpenComponent<EmptyState>(178);
                    item.AddComponentParameter(179, "Text", "Pick the year and the class to see what will be charged.");
                    item.AddComponentParameter(180, "Id", "feeRunPick");
                    item.CloseComponent();
                    return;
                }

                // Both picks are set but the class has no active structure rows for the year, so
                // the grid is replaced by a hint to add them first.
                if (structure.Count == 0)
                {
                    item.OpenComponent<EmptyState>(181);
                    item.AddComponentParameter(182, "Text", "This class has no fee structure for the year - add it under Fee Structure first.");
                    item.AddComponentParameter(183, "Id", "feeRunNoStructure");
                    item.CloseComponent();
                    return;
                }

                item.OpenElement(184, "div");
                item.AddAttribute(185, "class", "d-flex gap-4 flex-wrap small mb-2");
                item.AddAttribute(186, "id", "feeRunSummary");
                item.OpenElement(187, "span");
                item.AddContent(188, "Students on the rolls: ");
                item.OpenElement(189, "strong");
                item.AddContent(190, studentCount);
                item.CloseElement();
                item.CloseElement();
                item.OpenElement(192, "span");
                item.AddContent(193, "Each invoice (before concession): ");
                item.OpenElement(194, "strong");
                // The per-invoice figure sums every structure row, whatever its frequency. For
                // example, rows of 1000 and 250 show 1,250.00, formatted with N2 in the current
                // culture.
                item.AddContent(195, structure.Sum(f => f.Amount).ToString("N2"));
                item.CloseElement();
                item.CloseElement();
                item.OpenElement(197, "span");
                item.AddContent(198, "Period: ");
                item.OpenElement(199, "strong");
                // A blank or whitespace period shows as "none"; otherwise it is trimmed here for
                // display only.
                item.AddContent(200, string.IsNullOrWhiteSpace(period) ? "none" : period.Trim());
                item.CloseElement();
                item.CloseElement();
                item.CloseElement();

                item.OpenComponent<StandardGrid<Education.Models.FeeStructure>>(202);
                item.AddComponentParameter(203, "Items", (IReadOnlyList<Education.Models.FeeStructure>)structure);
                item.AddComponentParameter(204, "OnRefresh", EventCallback.Factory.Create(this, LoadAsync));
                item.AddComponentParameter(205, "FocusedRowEnabled", false);
                // The null-conditional calls keep search working for a row whose category did not
                // load; such a row searches as a single space.
                item.AddComponentParameter(206, "SearchText", new Func<Education.Models.FeeStructure, string>(f => f.FeeCategory?.Code + " " + f.FeeCategory?.Name));
                item.AddAttribute(207, "Columns", (RenderFragment)(columns =>
                {
                    columns.OpenComponent<DxGridDataColumn>(208);
                    columns.AddComponentParameter(209, "VisibleIndex", 0);
                    columns.AddComponentParameter(210, "FieldName", "FeeCategory.Code");
                    columns.AddComponentParameter(211, "Caption", "Code");
                    columns.AddComponentParameter(212, "Width", "110px");
                    columns.CloseComponent();

                    columns.OpenComponent<DxGridDataColumn>(214);
                    columns.AddComponentParameter(215, "VisibleIndex", 1);
                    columns.AddComponentParameter(216, "FieldName", "FeeCategory.Name");
                    columns.AddComponentParameter(217, "Caption", "Fee category");
                    columns.AddComponentParameter(218, "MinWidth", 200);
                    columns.CloseComponent();

                    columns.OpenComponent<EnumColumn<FeeFrequency>>(220);
                    columns.AddComponentParameter(221, "VisibleIndex", 2);
                    columns.AddComponentParameter(222, "FieldName", "Frequency");
                    columns.AddComponentParameter(223, "Caption", "Charged");
                    columns.AddComponentParameter(224, "Width", "130px");
                    columns.CloseComponent();

                    columns.OpenComponent<DateColumn>(226);
                    columns.AddComponentParameter(227, "VisibleIndex", 3);
                    columns.AddComponentParameter(228, "FieldName", "DueDate");
                    columns.AddComponentParameter(229, "Caption", "Due");
                    columns.CloseComponent();

                    columns.OpenComponent<AmountColumn>(231);
                    columns.AddComponentParameter(232, "VisibleIndex", 4);
                    columns.AddComponentParameter(233, "FieldName", "Amount");
                    columns.AddComponentParameter(234, "Width", "140px");
                    columns.CloseComponent();
                }));
                item.CloseComponent();
            }));
            group.CloseComponent();

            group.OpenComponent<DxFormLayoutItem>(236);
            group.AddComponentParameter(237, "ColSpanMd", 12);
            group.AddAttribute(238, "ChildContent", (RenderFragment<object>)(_ => item =>
            {
                item.OpenComponent<DxButton>(239);
                item.AddComponentParameter(240, "Text", "Make the invoices");
                item.AddComponentParameter(241, "RenderStyle", ButtonRenderStyle.Primary);
                item.AddComponentParameter(242, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, MakeClassInvoicesAsync));
                // The button is enabled once both picks are made, even with an empty structure. In
                // that case whatever FeeRules.GenerateAsync returns as its problem is toasted if
                // it makes nothing.
                item.AddComponentParameter(243, "Enabled", !busy && classId > 0 && yearId > 0);
                item.AddComponentParameter(244, "Id", "feeRunMake");
                item.AddComponentParameter(245, "CssClass", "save-btn");
                item.AddComponentParameter(246, "data-vk-primary", "true");
                item.AddComponentParameter(247, "title", "Make a fee invoice for every student of the class who does not have this one yet (Ctrl+S)");
                item.CloseComponent();
            }));
            group.CloseComponent();
        }));
        layout.CloseComponent();
    }

    /// <summary>The examination picked, its dates, its fee and the button.</summary>
    private void BuildExamGroup(RenderTreeBuilder layout)
    {
        layout.OpenComponent<DxFormLayoutGroup>(249);
        layout.AddComponentParameter(250, "Caption", "Examination fees");
        layout.AddComponentParameter(251, "ColSpanMd", 12);
        layout.AddComponentParameter(252, "CssClass", "edu-fee-run-exam");
        layout.AddAttribute(253, "ChildContent", (RenderFragment)(group =>
        {
            group.OpenComponent<DxFormLayoutItem>(254);
            group.AddComponentParameter(255, "Caption", "Examination");
            group.AddComponentParameter(256, "ColSpanMd", 5);
            group.AddAttribute(257, "ChildContent", (RenderFragment<object>)(_ => item =>
                AddComboBox(item, 258, exams, examId, EventCallback.Factory.Create<int>(this, ExamChanged),
                    "feeRunExamInput", "#an examination with a fee")));
            group.CloseComponent();

            group.OpenComponent<DxFormLayoutItem>(273);
            group.AddComponentParameter(274, "Caption", "Invoice date");
            group.AddComponentParameter(275, "ColSpanMd", 2);
            group.AddAttribute(276, "ChildContent", (RenderFragment<object>)(_ => item =>
            {
                item.OpenComponent<AppDateEdit<DateTime>>(277);
                item.AddComponentParameter(278, "InputId", "feeRunExamInvoiceDateInput");
                item.AddComponentParameter(279, "Required", (bool?)true);
                item.AddComponentParameter(280, "Date", examInvoiceDate);
                item.AddComponentParameter(281, "DateChanged", EventCallback.Factory.Create<DateTime>(this, value => examInvoiceDate = value));
                item.AddComponentParameter(282, "DateExpression", (Expression<Func<DateTime>>)(() => examInvoiceDate));
                item.CloseComponent();
            }));
            group.CloseComponent();

            group.OpenComponent<DxFormLayoutItem>(284);
            group.AddComponentParameter(285, "Caption", "Due date");
            group.AddComponentParameter(286, "ColSpanMd", 2);
            group.AddAttribute(287, "ChildContent", (RenderFragment<object>)(_ => item =>
            {
                item.OpenComponent<AppDateEdit<DateTime>>(288);
                item.AddComponentParameter(289, "InputId", "feeRunExamDueDateInput");
                item.AddComponentParameter(290, "Required", (bool?)true);
                item.AddComponentParameter(291, "MinDate", (DateTime?)examInvoiceDate);
                item.AddComponentParameter(292, "DefaultDate", (DateTime?)examInvoiceDate);
                item.AddComponentParameter(293, "Date", examDueDate);
                item.AddComponentParameter(294, "DateChanged", EventCallback.Factory.Create<DateTime>(this, value => examDueDate = value));
                item.AddComponentParameter(295, "DateExpression", (Expression<Func<DateTime>>)(() => examDueDate));
                item.CloseComponent();
            }));
            group.CloseComponent();

            group.OpenComponent<DxFormLayoutItem>(297);
            group.AddComponentParameter(298, "ColSpanMd", 3);
            group.AddAttribute(299, "ChildContent", (RenderFragment<object>)(_ => item =>
            {
                // The fee shows only when examId matches an exam in the loaded list, so nothing
                // shows after a reload has dropped the pick.
                if (PickedExam is { } exam)
                {
                    item.OpenElement(300, "div");
                    item.AddAttribute(301, "class", "small mt-4");
                    item.AddAttribute(302, "id", "feeRunExamFee");
                    item.AddContent(303, "Fee per candidate: ");
                    item.OpenElement(304, "strong");
                    item.AddContent(305, exam.ExamFee.ToString("N2"));
                    item.CloseElement();
                    item.CloseElement();
                }
            }));
            group.CloseComponent();

            group.OpenComponent<DxFormLayoutItem>(307);
            group.AddComponentParameter(308, "ColSpanMd", 12);
            group.AddAttribute(309, "ChildContent", (RenderFragment<object>)(_ => item =>
            {
                // Without any exam that has a fee, a hint replaces the button, because no exam can
                // be picked.
                if (exams.Count == 0)
                {
                    item.OpenComponent<EmptyState>(310);
                    item.AddComponentParameter(311, "Text", "No examination has a fee - type it on the examination (Examinations) first.");
                    item.AddComponentParameter(312, "Id", "feeRunNoExam");
                    item.CloseComponent();
                    return;
                }

                item.OpenComponent<DxButton>(313);
                item.AddComponentParameter(314, "Text", "Make the examination fee invoices");
                item.AddComponentParameter(315, "RenderStyle", ButtonRenderStyle.Primary);
                item.AddComponentParameter(316, "RenderStyleMode", ButtonRenderStyleMode.Outline);
                item.AddComponentParameter(317, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, MakeExamInvoicesAsync));
                // The button needs a picked exam; its dates are whatever the two pickers hold at
                // click time.
                item.AddComponentParameter(318, "Enabled", !busy && examId > 0);
                item.AddComponentParameter(319, "Id", "feeRunMakeExam");
                item.AddComponentParameter(320, "title", "Make the examination fee invoice of every candidate who does not have it yet");
                item.CloseComponent();
            }));
            group.CloseComponent();
        }));
        layout.CloseComponent();
    }

    /// <summary>The month typed, its dates and the button for the hostel fees.</summary>
    private void BuildHostelGroup(RenderTreeBuilder layout)
    {
        layout.OpenComponent<DxFormLayoutGroup>(321);
        layout.AddComponentParameter(322, "Caption", "Hostel fees");
        layout.AddComponentParameter(323, "ColSpanMd", 12);
        layout.AddComponentParameter(324, "CssClass", "edu-fee-run-hostel");
        layout.AddAttribute(325, "ChildContent", (RenderFragment)(group =>
        {
            group.OpenComponent<DxFormLayoutItem>(326);
            group.AddComponentParameter(327, "Caption", "Month");
            group.AddComponentParameter(328, "ColSpanMd", 3);
            group.AddAttribute(329, "ChildContent", (RenderFragment<object>)(_ => item =>
            {
                item.OpenComponent<DxTextBox>(330);
                item.AddComponentParameter(331, "InputId", "feeRunHostelMonthInput");
                item.AddComponentParameter(332, "NullText", "#e.g. November 2026");
                item.AddComponentParameter(333, "CssClass", "required-field");
                item.AddComponentParameter(334, "Text", hostelMonth);
                item.AddComponentParameter(335, "TextChanged", EventCallback.Factory.Create<string>(this, value => hostelMonth = value));
                item.AddComponentParameter(336, "TextExpression", (Expression<Func<string?>>)(() => hostelMonth));
                item.CloseComponent();
            }));
            group.CloseComponent();

            group.OpenComponent<DxFormLayoutItem>(338);
            group.AddComponentParameter(339, "Caption", "Invoice date");
            group.AddComponentParameter(340, "ColSpanMd", 2);
            group.AddAttribute(341, "ChildContent", (RenderFragment<object>)(_ => item =>
            {
                item.OpenComponent<AppDateEdit<DateTime>>(342);
                item.AddComponentParameter(343, "InputId", "feeRunHostelInvoiceDateInput");
                item.AddComponentParameter(344, "Required", (bool?)true);
                item.AddComponentParameter(345, "Date", hostelInvoiceDate);
                item.AddComponentParameter(346, "DateChanged", EventCallback.Factory.Create<DateTime>(this, value => hostelInvoiceDate = value));
                item.AddComponentParameter(347, "DateExpression", (Expression<Func<DateTime>>)(() => hostelInvoiceDate));
                item.CloseComponent();
            }));
            group.CloseComponent();

            group.OpenComponent<DxFormLayoutItem>(349);
            group.AddComponentParameter(350, "Caption", "Due date");
            group.AddComponentParameter(351, "ColSpanMd", 2);
            group.AddAttribute(352, "ChildContent", (RenderFragment<object>)(_ => item =>
            {
                item.OpenComponent<AppDateEdit<DateTime>>(353);
                item.AddComponentParameter(354, "InputId", "feeRunHostelDueDateInput");
                item.AddComponentParameter(355, "Required", (bool?)true);
                item.AddComponentParameter(356, "MinDate", (DateTime?)hostelInvoiceDate);
                item.AddComponentParameter(357, "DefaultDate", (DateTime?)hostelInvoiceDate);
                item.AddComponentParameter(358, "Date", hostelDueDate);
                item.AddComponentParameter(359, "DateChanged", EventCallback.Factory.Create<DateTime>(this, value => hostelDueDate = value));
                item.AddComponentParameter(360, "DateExpression", (Expression<Func<DateTime>>)(() => hostelDueDate));
                item.CloseComponent();
            }));
            group.CloseComponent();

            group.OpenComponent<DxFormLayoutItem>(362);
            group.AddComponentParameter(363, "ColSpanMd", 5);
            group.AddAttribute(364, "ChildContent", (RenderFragment<object>)(_ => item =>
            {
                item.OpenElement(365, "div");
                item.AddAttribute(366, "class", "small mt-4 text-muted");
                item.AddContent(367, "Every student staying on the invoice date: the room rent");
                // The mess clause is added only when the mess setting is on; otherwise an empty
                // string is added.
                item.AddContent(368, Settings.MessEnabled ? ", and the mess fee for those on the mess" : string.Empty);
                item.AddContent(369, ". One invoice per student and month.");
                item.CloseElement();
            }));
            group.CloseComponent();

            group.OpenComponent<DxFormLayoutItem>(371);
            group.AddComponentParameter(372, "ColSpanMd", 12);
            group.AddAttribute(373, "ChildContent", (RenderFragment<object>)(_ => item =>
            {
                item.OpenComponent<DxButton>(374);
                item.AddComponentParameter(375, "Text", "Make the hostel fee invoices");
                item.AddComponentParameter(376, "RenderStyle", ButtonRenderStyle.Primary);
                item.AddComponentParameter(377, "RenderStyleMode", ButtonRenderStyleMode.Outline);
                item.AddComponentParameter(378, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, MakeHostelInvoicesAsync));
                // Only a blank month disables the button. The text is not otherwise checked here,
                // and HostelRules receives it as typed.
                item.AddComponentParameter(379, "Enabled", !busy && !string.IsNullOrWhiteSpace(hostelMonth));
                item.AddComponentParameter(380, "Id", "feeRunMakeHostel");
                item.CloseComponent();
            }));
            group.CloseComponent();
        }));
        layout.CloseComponent();
    }

    /// <summary>A searchable pick by id, as the year, class and examination pickers show it.</summary>
    private static void AddComboBox<TItem>(RenderTreeBuilder builder, int sequence, IEnumerable<TItem> data, int value,
        EventCallback<int> changed, string inputId, string nullText)
    {
        // A region gives the combo's frames their own numbering from 0 to 13, so this helper can
        // be called several times with different outer sequence numbers.
        builder.OpenRegion(sequence);
        builder.OpenComponent<DxComboBox<TItem, int>>(0);
        builder.AddComponentParameter(1, "Data", data);
        // The combo reads items by member name, so every TItem passed must have a Display text and
        // an int Id. The year, class and exam pickers pass AcademicYear, SchoolClass and Exam.
        builder.AddComponentParameter(2, "TextFieldName", "Display");
        builder.AddComponentParameter(3, "ValueFieldName", "Id");
        builder.AddComponentParameter(4, "Value", value);
        builder.AddComponentParameter(5, "ValueChanged", changed);
        builder.AddComponentParameter(6, "InputId", inputId);
        builder.AddComponentParameter(7, "NullText", nullText);
        builder.AddComponentParameter(8, "ValidationEnabled", (bool?)false);
        builder.AddComponentParameter(9, "CssClass", "required-field");
        builder.AddComponentParameter(10, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Auto);
        builder.AddComponentParameter(11, "SearchMode", ListSearchMode.AutoSearch);
        // Typed text is matched whole and found anywhere in the Display text; for example, typing
        // "10" finds every item whose text contains 10.
        builder.AddComponentParameter(12, "SearchTextParseMode", ListSearchTextParseMode.ExactMatch);
        builder.AddComponentParameter(13, "SearchFilterCondition", ListSearchFilterCondition.Contains);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Sets the starting picks and dates; the context is not used. All invoice dates and the exam
    /// due date start at today, the hostel due date at today plus 10 days, and the class due date
    /// stays null.
    /// </summary>
    protected override Task OnStartAsync(EducationDbContext context)
    {
        yearId = CurrentYearId;
        invoiceDate = examInvoiceDate = examDueDate = hostelInvoiceDate = Today;
        hostelDueDate = Today.AddDays(10);
        // Invariant culture keeps the default month label in English month names, whatever the
        // user's culture.
        hostelMonth = Today.ToString("MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture);
        return Task.CompletedTask;
    }

    /// <summary>The years offered: the active ones, always the picked one.</summary>
    private IEnumerable<AcademicYear> YearChoices
        => Years.Where(y => y.IsActive || y.Id == yearId);

    /// <summary>The classes offered: the active ones, always the picked one (a year's classes may be deactivated over time).</summary>
    private IEnumerable<SchoolClass> ClassChoices
        => Classes.Where(c => c.IsActive || c.Id == classId);

    /// <summary>The exam picked, for its fee.</summary>
    private Exam? PickedExam
        => exams.FirstOrDefault(e => e.Id == examId);

    /// <inheritdoc />
    protected override async Task LoadDataAsync(EducationDbContext context)
    {
        // No tracking is needed because the list is only read. The Id sort breaks ties between
        // exams that start on the same date, so their order stays stable.
        exams = await context.Exams.AsNoTracking()
            .Where(e => e.ExamFee > 0 && e.IsActive)
            .OrderByDescending(e => e.StartDate).ThenByDescending(e => e.Id)
            .ToListAsync();
        // Clears a pick whose exam was deactivated or lost its fee since the last load. Otherwise
        // the exam button would stay enabled for an exam the picker no longer lists.
        if (PickedExam == null)
        {
            examId = 0;
        }

        // The structure is queried only with both picks set and is ordered by category code. The
        // null-forgiving operator is used only inside the query expression.
        structure = classId == 0 || yearId == 0
            ? []
            : await context.FeeStructures.AsNoTracking()
                .Include(f => f.FeeCategory)
                .Where(f => f.AcademicYearId == yearId && f.ClassId == classId && f.IsActive)
                .OrderBy(f => f.FeeCategory!.Code)
                .ToListAsync();

        // Counts only students still studying in the picked class and year. It stays 0 while
        // either pick is missing, matching the empty structure.
        studentCount = classId == 0 || yearId == 0 ? 0
            : await context.Students.CountAsync(s => s.ClassId == classId && s.AcademicYearId == yearId
                && s.Status == StudentStatus.Studying);

        // The due rows are reloaded on every load for today, whatever the year and class picks
        // are. The frequency is turned into its display label for the Charged column.
        dues = (await FeeRules.DueNowAsync(context, Today))
            .Select(d => new DueRow(d.ClassName, EnumOption<FeeFrequency>.Label(d.Instalment.Frequency), d.Instalment.Period,
                d.Instalment.DueDate, d.Instalment.Amount, d.ToInvoice, d.Students))
            .ToList();

        // Marked only after every query has finished, so a first load that throws leaves the
        // skeleton in place.
        started = true;
    }

    /// <summary>
    /// Only the year changes; the class pick is kept, and the reload fetches that class's structure
    /// and count for the new year.
    /// </summary>
    private Task YearChangedAsync(int id)
    {
        yearId = id;
        return LoadAsync();
    }

    /// <summary>
    /// Picking or clearing the class reloads the whole page, including the exam list and the due
    /// rows, not only the structure.
    /// </summary>
    private Task ClassChangedAsync(int id)
    {
        classId = id;
        return LoadAsync();
    }

    /// <summary>The due date follows the examination's start, never before the invoice date.</summary>
    private void ExamChanged(int id)
    {
        // The exam due date becomes the later of the exam's start date and the exam invoice date,
        // both without the time. For example, an exam starting after the invoice date is due on
        // its start day, and one that has already started is due on the invoice date. A later
        // change of the invoice date does not recompute it.
        examId = id;
        var picked = PickedExam;
        if (picked != null)
        {
            examDueDate = picked.StartDate.Date > examInvoiceDate.Date ? picked.StartDate.Date : examInvoiceDate.Date;
        }
    }

    /// <summary>Make every fee invoice of the class and instalment picked.</summary>
    private Task MakeClassInvoicesAsync() => RunAsync(
        async (context, user) => await FeeRules.GenerateAsync(context, yearId, classId, period, invoiceDate, dueDate, user), "invoice");

    /// <summary>Make every fee invoice that is due now and not made yet, across all classes.</summary>
    private Task MakeDueInvoicesAsync() => RunAsync(
        async (context, user) => await FeeRules.GenerateDueAsync(context, Today, user), "invoice");

    /// <summary>Make the hostel-fee invoices for the month typed.</summary>
    private Task MakeHostelInvoicesAsync() => RunAsync(
        async (context, user) => await HostelRules.GenerateFeesAsync(context, hostelMonth ?? string.Empty, hostelInvoiceDate,
            hostelDueDate, user), "hostel fee invoice");

    /// <summary>Make the examination fee invoice of every candidate who does not have it yet.</summary>
    private Task MakeExamInvoicesAsync() => RunAsync(
        async (context, user) => await FeeRules.GenerateExamFeesAsync(context, examId, examInvoiceDate, examDueDate, user), "examination fee invoice");

    /// <summary>Make one kind of fee invoice, then post them when
    /// <see cref="EduSettings.AutoPost">Automatically post fee invoices</see> is on.</summary>
    private async Task RunAsync(Func<EducationDbContext, string, Task<(int Made, string? Problem)>> make, string what)
    {
        // Event handlers run one at a time on the page's context, so a second click that arrives
        // while a run is awaiting sees busy and returns without doing anything.
        if (busy)
        {
            return;
        }

        busy = true;
        try
        {
            // The signed-in user is read once and passed both to the generator and to PostAsync,
            // so the invoices and their postings carry the same name.
            var user = await SignedInUserAsync();
            int made;
            string? problem;
            bool autoPost;
            // Each run gets its own context, and it is disposed before posting; PostAsync uses the
            // accounting service rather than this context.
            await using (var context = await DbFactory.CreateDbContextAsync())
            {
                (made, problem) = await make(context, user);
                // The automatic-posting setting is read after the invoices are made, from the same
                // context, so the run follows the setting as it stands at that moment.
                autoPost = (await FeeRules.SettingsAsync(context)).AutoPost;
            }

            // When nothing is made, the generator's problem text, or a default message, is shown
            // as a warning. The return skips both posting and the reload at the end of the method,
            // and finally still clears busy.
            if (made == 0)
            {
                Toast(problem ?? "No invoice was made.", ToastRenderStyle.Warning);
                return;
            }

            var step = await PostAsync(user, autoPost);
            // For example, made = 3 and what = "invoice" give "3 invoices made", followed by
            // PostAsync's line. The toast is green only when that step reports Ok.
            Toast($"{made} {what}{(made == 1 ? string.Empty : "s")} made{step.Line}", step.Ok ? ToastRenderStyle.Success : ToastRenderStyle.Warning);
        }
        catch (Exception e)
        {
            // The innermost exception's message is shown. Control then goes on to the reload after
            // finally, so the lists show whatever was saved before the failure.
            Toast("The invoices could not be made: " + e.GetBaseException().Message, ToastRenderStyle.Danger);
        }
        finally
        {
            // Cleared before the reload, so the buttons come back enabled once the page renders
            // again.
            busy = false;
        }

        // Reached after a run that made invoices, or one that threw, so the due rows and the
        // counts show the new state.
        await LoadAsync();
    }

    /// <summary>
    /// Post the invoices just made when automatic posting is on; otherwise, or when posting fails, they wait Pending
    /// under Education Settings.
    /// </summary>
    private async Task<(string Line, bool Ok)> PostAsync(string user, bool autoPost)
    {
        // Without an accounting service registered, the message just ends with a period and counts
        // as success; nothing is posted or mentioned.
        if (Services.GetService<EduAccountingService>() is not { } bridge)
        {
            return (".", true);
        }
        if (!autoPost)
        {
            // With automatic posting off, the run still counts as success, and the message points
            // the user to the manual posting step.
            return (". They wait to be posted to Accounting (Education Settings > Post all now).", true);
        }

        try
        {
            // The success text counts the vouchers posted, with the plural "s" left off for one.
            // The failure text gives the posted count, the problem count and the first problem
            // message.
            var result = await bridge.PostPendingAsync(user);
            return result.Ok
                ? ($" and posted to Accounting ({result.Posted.Count} voucher{(result.Posted.Count == 1 ? string.Empty : "s")}).", true)
                : ($"; {result.Posted.Count} posted to Accounting, {result.Problems.Count} not: {result.Problems[0]} They wait under Education Settings.", false);
        }
        catch (Exception e)
        {
            // A posting error does not undo the invoices that were made. The caller gets a warning
            // that they wait under Education Settings.
            return (", but not posted to Accounting: " + e.GetBaseException().Message + " They wait under Education Settings.", false);
        }
    }

    /// <summary>
    /// Every toast has the same title. Success stays 5 seconds, while warnings and errors stay 10
    /// seconds so their longer text can be read.
    /// </summary>
    private void Toast(string text, ToastRenderStyle style)
        => Toasts.ShowToast(new ToastOptions
        {
            Title = "Fee Run",
            Text = text,
            RenderStyle = style,
            DisplayTime = TimeSpan.FromSeconds(style == ToastRenderStyle.Success ? 5 : 10)
        });
}
