/*
 * Lets a user pick an examination and one of its date-and-session slots, choose the halls, and run
 * the seat allocation, then shows the result as a notice board, a seat-by-seat hall plan and a
 * candidate list. LoadDataAsync rebuilds every list from the database on each load: the exams, the
 * usable or already picked halls, the slots derived from the exam's papers with their on-roll
 * candidate counts, and the current slot's seats and notice lines. The picker handlers update
 * examId, sessionKey and roomIds and then reload. AllocateAsync passes the picked halls and the
 * mix flag to ExamRules.AllocateAsync and reloads. The render methods only read the fields and the
 * derived properties, so every view shows the last load. seatedKey records which slot last filled
 * the hall picks, so a seated slot's halls are copied into roomIds once per slot and not on every
 * reload.
 */
using System.Linq.Expressions;
using Best.Components;
using Best.Controls;
using Best.Core.Components.Entry;
using Best.Core.Components.Layout;
using Best.Core.Components.Pages;
using Best.Data;
using Education.Services;
using Education.Data;
using Education.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using DevExpress.Blazor;

namespace Best.Components.Pages.EducationModule;

/// <summary>
/// Hall Allocation: the session's candidates seated in the halls picked, classes optionally kept apart, and laid
/// out seat by seat. Rerunning the allocation replaces the session's earlier seating.
/// </summary>
[Authorize(Policy = "PageAccess")]
[Route("/education/hall-allocation")]
[HallAllocationPage.PageRenderMode]
public class HallAllocationPage : EduViewPage
{
    /// <summary>
    /// Every exam, archived ones included, newest start date first; the picker narrows the list
    /// through ExamChoices.
    /// </summary>
    private List<Exam> exams = [];
    /// <summary>
    /// One entry per date and session found among the chosen exam's papers, rebuilt on each load;
    /// empty when examId is 0 or the exam has no papers.
    /// </summary>
    private List<SessionChoice> sessions = [];
    /// <summary>
    /// Hall options for the tag box: active exam halls, plus any room already in roomIds so a
    /// picked chip keeps its label.
    /// </summary>
    private List<HallChoice> halls = [];
    /// <summary>
    /// Picked hall ids in the order the tag box reports them; the list is passed unchanged to
    /// ExamRules.AllocateAsync, so its order is the order the halls are offered to the allocation.
    /// </summary>
    private List<int> roomIds = [];
    /// <summary>
    /// The current slot's seating as last loaded; empty when no slot is picked or the slot is not
    /// seated yet. The badges, tabs, legend, tints and plan are all derived from it.
    /// </summary>
    private List<HallSeat> seats = [];
    private List<HallNoticeLine> notice = [];
    private int examId;
    /// <summary>
    /// Key of the picked slot in KeyOf form; null when none is picked, and reset to null by
    /// LoadDataAsync when the key no longer matches a slot.
    /// </summary>
    private string? sessionKey;
    /// <summary>
    /// The slot key whose seating was last copied into roomIds; LoadDataAsync compares it with
    /// sessionKey to detect a slot change.
    /// </summary>
    private string? seatedKey;
    /// <summary>
    /// Sent to the allocation as its mix flag; the checkbox label reads "Do not seat the same class
    /// side by side", and OnStartAsync replaces the default with the stored setting.
    /// </summary>
    private bool mix = true;
    /// <summary>
    /// True while AllocateAsync runs; it stops a second run from starting and disables the Allocate
    /// button.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Active tab index, kept here so the chosen tab survives re-renders.
    /// </summary>
    private int tab;
    /// <summary>
    /// The user's pick in the plan's hall combo. It can go stale after a reload, so it is only read
    /// through PlanRoomId.
    /// </summary>
    private int planRoomId;

    /// <summary>
    /// The tint classes 0 to 5 must match the modulo 6 in TintOf, because seat and legend classes
    /// are built as edu-seat-tint- followed by that number.
    /// </summary>
    private const string PageStyle = """
        <style>
            .edu-hall-plan { display: grid; gap: 6px; overflow-x: auto; padding-bottom: .5rem; }
            .edu-hall-front { text-align: center; font-size: .8rem; font-weight: 600; letter-spacing: .08em; text-transform: uppercase; padding: .3rem; margin-bottom: .5rem;
                border: 1px dashed var(--bs-border-color); border-radius: 6px; color: var(--bs-secondary-color); }
            .edu-seat { border: 1px solid var(--bs-border-color); border-radius: 6px; padding: .3rem .4rem; min-height: 62px; font-size: .8rem; line-height: 1.25; background: var(--vk-surface, transparent); }
            .edu-seat .edu-seat-no { font-size: .7rem; color: var(--bs-secondary-color); }
            .edu-seat .edu-seat-roll { font-weight: 600; font-size: .9rem; }
            .edu-seat-empty { border-style: dashed; color: var(--bs-secondary-color); opacity: .6; }
            .edu-seat-tint-0 { background: color-mix(in srgb, var(--bs-primary) 14%, var(--vk-surface, transparent)); }
            .edu-seat-tint-1 { background: color-mix(in srgb, var(--bs-success) 18%, var(--vk-surface, transparent)); }
            .edu-seat-tint-2 { background: color-mix(in srgb, var(--bs-warning) 24%, var(--vk-surface, transparent)); }
            .edu-seat-tint-3 { background: color-mix(in srgb, var(--bs-info) 20%, var(--vk-surface, transparent)); }
            .edu-seat-tint-4 { background: color-mix(in srgb, var(--bs-danger) 13%, var(--vk-surface, transparent)); }
            .edu-seat-tint-5 { background: color-mix(in srgb, var(--bs-primary) 32%, var(--vk-surface, transparent)); }
            .edu-hall-legend .edu-seat { min-height: 0; padding: .15rem .5rem; }
        </style>
        """;

    /// <summary>
    /// Sequence numbers are hard-coded and unique within each builder, including across the
    /// mutually exclusive branches. The render diff matches frames by these numbers, so a new frame
    /// needs a number not used elsewhere in the same builder.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // When Enabled is false, only NotFoundContent is rendered and none of the page state is
        // touched.
        if (!Enabled)
        {
            builder.OpenComponent<NotFoundContent>(0);
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<PageTitle>(1);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(title => title.AddContent(3, "Hall Allocation")));
        builder.CloseComponent();
        builder.OpenComponent<PageHeader>(5);
        builder.AddComponentParameter(6, "Title", "Hall Allocation");
        builder.CloseComponent();
        builder.AddMarkupContent(8, PageStyle);

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "p-3");
        builder.AddAttribute(11, "id", "hallAllocation");
        builder.AddAttribute(12, "data-vk-autofocus", "true");
        // The form and the actions render above every state below, so the pickers stay usable
        // while loading or when nothing is seated.
        BuildForm(builder);
        BuildActions(builder);

        // The first matching case wins. For example, with exams loaded but examId 0, sessions is
        // empty and the second test fails because examId is not above 0, so the page shows "Pick
        // the examination" rather than the no-papers message.
        if (Loading)
        {
            builder.OpenComponent<Skeleton>(117);
            builder.AddComponentParameter(118, "Kind", Skeleton.SkeletonKind.Table);
            builder.AddComponentParameter(119, "Count", 1);
            builder.CloseComponent();
        }
        else if (exams.Count == 0)
        {
            builder.OpenComponent<EmptyState>(120);
            builder.AddComponentParameter(121, "Text", "There is no examination yet - add one under Examinations first.");
            builder.AddComponentParameter(122, "Id", "hallNoExam");
            builder.CloseComponent();
        }
        else if (examId > 0 && sessions.Count == 0)
        {
            builder.OpenComponent<EmptyState>(123);
            builder.AddComponentParameter(124, "Text", "This examination has no papers yet - make its schedule under Exam Schedule first.");
            builder.AddComponentParameter(125, "Id", "hallNoPapers");
            builder.CloseComponent();
        }
        else if (Session == null)
        {
            builder.OpenComponent<EmptyState>(126);
            builder.AddComponentParameter(127, "Text", "Pick the examination and the session to seat.");
            builder.AddComponentParameter(128, "Id", "hallPick");
            builder.CloseComponent();
        }
        else if (seats.Count == 0)
        {
            builder.OpenComponent<EmptyState>(129);
            builder.AddComponentParameter(130, "Text", "This session is not seated yet - pick the halls and press Allocate seats.");
            builder.AddComponentParameter(131, "Id", "hallNotSeated");
            builder.CloseComponent();
        }
        else
        {
            BuildTabs(builder);
        }
        builder.CloseElement();
    }

    private void BuildForm(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxFormLayout>(13);
        builder.AddComponentParameter(14, "CssClass", "w-100 floating-form");
        builder.AddComponentParameter(15, "CaptionPosition", CaptionPosition.Vertical);
        builder.AddAttribute(16, "ChildContent", (RenderFragment)(form =>
        {
            form.OpenComponent<DxFormLayoutItem>(17);
            form.AddComponentParameter(18, "Caption", "Examination");
            form.AddComponentParameter(19, "ColSpanMd", 4);
            form.AddAttribute(20, "ChildContent", (RenderFragment<object>)(_ => item =>
            {
                item.OpenComponent<DxComboBox<Exam, int>>(21);
                // ExamChoices keeps the selected exam in the list even when it is archived, so the
                // combo can still show its value.
                item.AddComponentParameter(22, "Data", ExamChoices);
                item.AddComponentParameter(23, "TextFieldName", "Display");
                item.AddComponentParameter(24, "ValueFieldName", "Id");
                item.AddComponentParameter(25, "Value", examId);
                // ExamChangedAsync clears the slot and the picked halls before reloading, because
                // slots and seating belong to one exam.
                item.AddComponentParameter(26, "ValueChanged", EventCallback.Factory.Create<int>(this, id => ExamChangedAsync(id)));
                item.AddComponentParameter(27, "InputId", "hallExamInput");
                item.AddComponentParameter(28, "NullText", "#pick the examination");
                item.AddComponentParameter(29, "ValidationEnabled", (bool?)false);
                item.AddComponentParameter(30, "CssClass", "required-field");
                item.AddComponentParameter(31, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Never);
                item.AddComponentParameter(32, "SearchMode", ListSearchMode.AutoSearch);
                item.AddComponentParameter(33, "SearchTextParseMode", ListSearchTextParseMode.ExactMatch);
                item.AddComponentParameter(34, "SearchFilterCondition", ListSearchFilterCondition.Contains);
                item.CloseComponent();
            }));
            form.CloseComponent();

            form.OpenComponent<DxFormLayoutItem>(36);
            form.AddComponentParameter(37, "Caption", "Session");
            form.AddComponentParameter(38, "ColSpanMd", 8);
            form.AddAttribute(39, "ChildContent", (RenderFragment<object>)(_ => item =>
            {
                item.OpenComponent<DxComboBox<SessionChoice, string>>(40);
                item.AddComponentParameter(41, "Data", (IEnumerable<SessionChoice>)sessions);
                item.AddComponentParameter(42, "TextFieldName", "Text");
                item.AddComponentParameter(43, "ValueFieldName", "Key");
                // The slot is chosen by its KeyOf string; the SessionChoice list itself is rebuilt
                // on every load.
                item.AddComponentParameter(44, "Value", sessionKey);
                item.AddComponentParameter(45, "ValueChanged", EventCallback.Factory.Create<string>(this, key => SessionChangedAsync(key)));
                item.AddComponentParameter(46, "InputId", "hallSessionInput");
                item.AddComponentParameter(47, "NullText", "#the date and session to seat");
                item.AddComponentParameter(48, "ValidationEnabled", (bool?)false);
                item.AddComponentParameter(49, "CssClass", "required-field");
                item.AddComponentParameter(50, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Never);
                item.AddComponentParameter(51, "SearchMode", ListSearchMode.AutoSearch);
                item.AddComponentParameter(52, "SearchTextParseMode", ListSearchTextParseMode.ExactMatch);
                item.AddComponentParameter(53, "SearchFilterCondition", ListSearchFilterCondition.Contains);
                item.CloseComponent();
            }));
            form.CloseComponent();

            form.OpenComponent<DxFormLayoutItem>(55);
            form.AddComponentParameter(56, "Caption", "Halls, in the order they are filled");
            form.AddComponentParameter(57, "ColSpanMd", 12);
            form.AddAttribute(58, "ChildContent", (RenderFragment<object>)(_ => item =>
            {
                item.OpenComponent<DxTagBox<HallChoice, int>>(59);
                item.AddComponentParameter(60, "Data", (IEnumerable<HallChoice>)halls);
                item.AddComponentParameter(61, "TextFieldName", "Text");
                item.AddComponentParameter(62, "ValueFieldName", "Id");
                item.AddComponentParameter(63, "Values", (IEnumerable<int>)roomIds);
                item.AddComponentParameter(64, "ValuesChanged", EventCallback.Factory.Create<IEnumerable<int>>(this, picked =>
                {
                    // A null selection becomes an empty list. ToList gives the page its own copy
                    // in the order the tag box reports. No reload follows, so SeatsPicked updates
                    // on the next render.
                    roomIds = picked?.ToList() ?? [];
                }));
                item.AddComponentParameter(65, "InputId", "hallRoomsInput");
                item.AddComponentParameter(66, "NullText", "#type a hall's code or name");
                item.AddComponentParameter(67, "ValidationEnabled", (bool?)false);
                item.AddComponentParameter(68, "SearchMode", ListSearchMode.AutoSearch);
                item.AddComponentParameter(69, "SearchTextParseMode", ListSearchTextParseMode.ExactMatch);
                item.AddComponentParameter(70, "SearchFilterCondition", ListSearchFilterCondition.Contains);
                item.AddComponentParameter(71, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Auto);
                item.CloseComponent();
            }));
            form.CloseComponent();

            form.OpenComponent<DxFormLayoutItem>(73);
            form.AddComponentParameter(74, "ColSpanMd", 12);
            form.AddAttribute(75, "ChildContent", (RenderFragment<object>)(_ => item =>
            {
                item.OpenComponent<DxCheckBox<bool>>(76);
                item.AddComponentParameter(77, "InputId", "hallMixInput");
                item.AddComponentParameter(78, "ValidationEnabled", (bool?)false);
                item.AddComponentParameter(79, "LabelPosition", LabelPosition.Right);
                item.AddComponentParameter(80, "Checked", mix);
                item.AddComponentParameter(81, "CheckedChanged", EventCallback.Factory.Create<bool>(this, value =>
                {
                    // Only the field changes; the value matters when AllocateAsync reads it.
                    mix = value;
                }));
                item.AddComponentParameter(82, "CheckedExpression", (Expression<Func<bool>>)(() => mix));
                item.AddComponentParameter(83, "ChildContent", (RenderFragment)(label => label.AddContent(84, "Do not seat the same class side by side")));
                item.CloseComponent();
            }));
            form.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void BuildActions(RenderTreeBuilder builder)
    {
        builder.OpenElement(86, "div");
        builder.AddAttribute(87, "class", "d-flex align-items-center gap-3 flex-wrap mt-3 mb-3");
        builder.OpenComponent<DxButton>(88);
        builder.AddComponentParameter(89, "Text", "Allocate seats");
        builder.AddComponentParameter(90, "RenderStyle", ButtonRenderStyle.Primary);
        builder.AddComponentParameter(91, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, AllocateAsync));
        // Enabled only when no allocation is running and sessionKey resolves to a loaded slot.
        builder.AddComponentParameter(92, "Enabled", !busy && Session != null);
        builder.AddComponentParameter(93, "Id", "hallAllocate");
        builder.AddComponentParameter(94, "CssClass", "save-btn");
        builder.AddComponentParameter(95, "data-vk-primary", "true");
        builder.AddComponentParameter(96, "title", "Seat this session's candidates in the halls picked - an earlier seating of the session is replaced (Ctrl+S)");
        builder.CloseComponent();

        if (Session is { } session)
        {
            builder.OpenComponent<StatusBadge>(97);
            // Ok needs enough picked capacity and at least one candidate. Halls of 40 and 30 seats
            // for 65 candidates give 70 of 65 and Ok; dropping to the 40-seat hall gives Warn; a
            // slot with 0 candidates always stays Warn.
            builder.AddComponentParameter(98, "Tone", SeatsPicked >= session.Candidates && session.Candidates > 0 ? BadgeTone.Ok : BadgeTone.Warn);
            builder.AddComponentParameter(99, "Text", $"Seats picked: {SeatsPicked} of {session.Candidates} candidates");
            builder.AddComponentParameter(100, "Id", "hallSeatsPicked");
            builder.CloseComponent();

            builder.OpenComponent<StatusBadge>(102);
            builder.AddComponentParameter(103, "Tone", seats.Count > 0 ? BadgeTone.Info : BadgeTone.Muted);
            // The hall count is the number of distinct rooms in the loaded seats, not the number
            // of halls picked.
            builder.AddComponentParameter(104, "Text", seats.Count > 0 ? $"{seats.Count} seated in {AllocatedRooms.Count} hall(s)" : "Not allocated yet");
            builder.AddComponentParameter(105, "Id", "hallSeated");
            builder.CloseComponent();

            builder.OpenComponent<DxButton>(107);
            builder.AddComponentParameter(108, "Text", "Print seating");
            // Links to the print view for the same exam and slot. It opens in a new tab and stays
            // disabled until the slot has seats.
            builder.AddComponentParameter(109, "NavigateUrl", PrintUrl(session));
            builder.AddComponentParameter(110, "Target", "_blank");
            builder.AddComponentParameter(111, "RenderStyle", ButtonRenderStyle.Secondary);
            builder.AddComponentParameter(112, "RenderStyleMode", ButtonRenderStyleMode.Outline);
            builder.AddComponentParameter(113, "Enabled", seats.Count > 0);
            builder.AddComponentParameter(114, "Id", "hallPrint");
            builder.AddComponentParameter(115, "CssClass", "ms-auto");
            builder.AddComponentParameter(116, "title", "Preview and print the session's seating");
            builder.CloseComponent();
        }
        builder.CloseElement();
    }

    private void BuildTabs(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxTabs>(132);
        builder.AddComponentParameter(133, "CssClass", "edu-hall-tabs");
        // The active tab is read from and written back to the tab field.
        builder.AddComponentParameter(134, "ActiveTabIndex", tab);
        builder.AddComponentParameter(135, "ActiveTabIndexChanged", EventCallback.Factory.Create<int>(this, value =>
        {
            tab = value;
        }));
        builder.AddAttribute(136, "ChildContent", (RenderFragment)(tabs =>
        {
            tabs.OpenComponent<DxTabPage>(137);
            tabs.AddComponentParameter(138, "Text", "Notice board");
            tabs.AddAttribute(139, "ChildContent", (RenderFragment)BuildNoticeBoard);
            tabs.CloseComponent();

            tabs.OpenComponent<DxTabPage>(181);
            tabs.AddComponentParameter(182, "Text", "Seating plan");
            tabs.AddAttribute(183, "ChildContent", (RenderFragment)BuildPlan);
            tabs.CloseComponent();

            tabs.OpenComponent<DxTabPage>(240);
            tabs.AddComponentParameter(241, "Text", $"Candidates ({seats.Count})");
            tabs.AddAttribute(242, "ChildContent", (RenderFragment)BuildCandidates);
            tabs.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void BuildNoticeBoard(RenderTreeBuilder builder)
    {
        builder.OpenComponent<StandardGrid<HallNoticeLine>>(140);
        // Notice lines are built by ExamRules.NoticeLines from the seats during LoadDataAsync, so
        // the grid changes only after a reload.
        builder.AddComponentParameter(141, "Items", (IReadOnlyList<HallNoticeLine>)notice);
        // Refresh runs the full LoadAsync, which reloads exams, halls, slots and seats, not just
        // this grid.
        builder.AddComponentParameter(142, "OnRefresh", EventCallback.Factory.Create(this, LoadAsync));
        builder.AddComponentParameter(143, "FocusedRowEnabled", false);
        // The search text covers the hall, class, subject and both ends of the roll range for each
        // line.
        builder.AddComponentParameter(144, "SearchText", (Func<HallNoticeLine, string>)(l =>
            $"{l.Room.Code} {l.Room.Name} {l.ClassName} {l.Subject} {l.FromRoll} {l.ToRoll}"));
        builder.AddAttribute(145, "Columns", (RenderFragment)(columns =>
        {
            columns.OpenComponent<DxGridDataColumn>(146);
            columns.AddComponentParameter(147, "VisibleIndex", 0);
            columns.AddComponentParameter(148, "Caption", "Hall");
            columns.AddComponentParameter(149, "MinWidth", 200);
            columns.AddComponentParameter(150, "AllowSort", (bool?)false);
            // The hall column has no FieldName. It prints Room.Display through a template, so
            // sorting is turned off for it.
            columns.AddAttribute(151, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(cell => content =>
                content.AddContent(152, ((HallNoticeLine)cell.DataItem).Room.Display)));
            columns.CloseComponent();

            columns.OpenComponent<DxGridDataColumn>(154);
            columns.AddComponentParameter(155, "VisibleIndex", 1);
            columns.AddComponentParameter(156, "FieldName", "ClassName");
            columns.AddComponentParameter(157, "Caption", "Class");
            columns.AddComponentParameter(158, "MinWidth", 160);
            columns.CloseComponent();

            columns.OpenComponent<DxGridDataColumn>(160);
            columns.AddComponentParameter(161, "VisibleIndex", 2);
            columns.AddComponentParameter(162, "FieldName", "Subject");
            columns.AddComponentParameter(163, "Caption", "Subject");
            columns.AddComponentParameter(164, "MinWidth", 160);
            columns.CloseComponent();

            columns.OpenComponent<DxGridDataColumn>(166);
            columns.AddComponentParameter(167, "VisibleIndex", 3);
            columns.AddComponentParameter(168, "Caption", "Roll numbers");
            columns.AddComponentParameter(169, "Width", "220px");
            columns.AddComponentParameter(170, "AllowSort", (bool?)false);
            columns.AddAttribute(171, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(cell => content =>
            {
                var line = (HallNoticeLine)cell.DataItem;
                // A range collapses when both ends match: rolls 12 to 20 show as "12 - 20", and a
                // lone candidate shows as "12".
                content.AddContent(172, line.FromRoll == line.ToRoll ? line.FromRoll : line.FromRoll + " - " + line.ToRoll);
            }));
            columns.CloseComponent();

            columns.OpenComponent<DxGridDataColumn>(174);
            columns.AddComponentParameter(175, "VisibleIndex", 4);
            columns.AddComponentParameter(176, "FieldName", "Count");
            columns.AddComponentParameter(177, "Caption", "Candidates");
            columns.AddComponentParameter(178, "Width", "120px");
            columns.AddComponentParameter(179, "TextAlignment", GridTextAlignment.Right);
            columns.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void BuildPlan(RenderTreeBuilder builder)
    {
        builder.OpenElement(184, "div");
        builder.AddAttribute(185, "class", "d-flex align-items-end gap-3 flex-wrap mt-2 mb-3");
        builder.OpenElement(186, "div");
        builder.AddAttribute(187, "style", "min-width: 300px;");
        builder.AddMarkupContent(188, "<label class=\"form-label mb-1 small\" for=\"hallPlanRoomInput\">Hall</label>");
        builder.OpenComponent<DxComboBox<Room, int>>(189);
        // Only halls that actually hold seats in this slot are offered, ordered by code.
        builder.AddComponentParameter(190, "Data", (IEnumerable<Room>)AllocatedRooms);
        builder.AddComponentParameter(191, "TextFieldName", "Display");
        builder.AddComponentParameter(192, "ValueFieldName", "Id");
        // PlanRoomId falls back to the first seated hall when the stored pick is not among the
        // seated halls.
        builder.AddComponentParameter(193, "Value", PlanRoomId);
        builder.AddComponentParameter(194, "ValueChanged", EventCallback.Factory.Create<int>(this, id =>
        {
            // The raw id is stored; PlanRoomId checks it against AllocatedRooms on every read.
            planRoomId = id;
        }));
        builder.AddComponentParameter(195, "InputId", "hallPlanRoomInput");
        builder.AddComponentParameter(196, "ValidationEnabled", (bool?)false);
        builder.AddComponentParameter(197, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Never);
        builder.AddComponentParameter(198, "SearchMode", ListSearchMode.AutoSearch);
        builder.AddComponentParameter(199, "SearchTextParseMode", ListSearchTextParseMode.ExactMatch);
        builder.AddComponentParameter(200, "SearchFilterCondition", ListSearchFilterCondition.Contains);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(202, "div");
        builder.AddAttribute(203, "class", "d-flex gap-2 flex-wrap edu-hall-legend pb-1");
        builder.AddAttribute(204, "id", "hallPlanLegend");
        // The legend lists only the classes seated in the shown hall. Their tints come from the
        // class's place in the whole session, so a class has the same colour in every hall.
        foreach (var (schoolClass, tint) in PlanClasses)
        {
            builder.OpenElement(205, "span");
            builder.AddAttribute(206, "class", $"edu-seat edu-seat-tint-{tint}");
            builder.AddContent(207, schoolClass.Code);
            builder.AddContent(208, " - ");
            builder.AddContent(209, schoolClass.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // PlanRoom is null when no seat has a loaded Room, and then only the hall picker and the
        // legend are drawn.
        if (PlanRoom is not { } room)
            return;

        // Seats are keyed by row and column. ToDictionary throws if two seats in the hall share a
        // position, so each position may hold at most one seat.
        var placed = seats.Where(s => s.RoomId == room.Id).ToDictionary(s => (s.SeatRow, s.SeatColumn));
        builder.AddMarkupContent(210, "<div class=\"edu-hall-front\" id=\"hallPlanFront\">Front of the hall</div>");
        builder.OpenElement(211, "div");
        builder.AddAttribute(212, "class", "edu-hall-plan");
        builder.AddAttribute(213, "id", "hallPlan");
        // The hall's column count sets the CSS grid width, so the cells, emitted row by row, wrap
        // into the hall's rows with row 1 nearest the front banner.
        builder.AddAttribute(214, "style", $"grid-template-columns: repeat({room.SeatColumns}, minmax(84px, 1fr));");
        // Positions are looked up from 1, so a seat is drawn only when its row is within
        // 1..SeatRows and its column within 1..SeatColumns; other seats do not appear in the plan.
        for (var row = 1; row <= room.SeatRows; row++)
        {
            for (var column = 1; column <= room.SeatColumns; column++)
            {
                // A seat record without a Student is drawn the same as an unused position.
                if (placed.TryGetValue((row, column), out var seat) && seat.Student is { } student)
                {
                    builder.OpenElement(215, "div");
                    // The class tint, for example edu-seat-tint-2 for the session's third class.
                    builder.AddAttribute(216, "class", $"edu-seat edu-seat-tint-{TintOf(student.ClassId)}");
                    builder.AddAttribute(217, "title", $"{student.Name} - {student.Class?.Name}, {seat.ExamPaper?.Subject?.Name}");
                    builder.OpenElement(218, "div");
                    builder.AddAttribute(219, "class", "edu-seat-no");
                    builder.AddContent(220, "Seat ");
                    builder.AddContent(221, seat.SeatNumber);
                    builder.CloseElement();
                    builder.OpenElement(223, "div");
                    builder.AddAttribute(224, "class", "edu-seat-roll");
                    builder.AddContent(225, ExamRules.RollOf(student));
                    builder.CloseElement();
                    builder.OpenElement(227, "div");
                    builder.AddContent(228, student.Class?.Code);
                    builder.CloseElement();
                    builder.CloseElement();
                    // Skips the empty-cell markup below, which is reached only when no student
                    // sits at the position.
                    continue;
                }

                // An empty cell shows its row and column so gaps can still be located in the hall.
                builder.OpenElement(229, "div");
                builder.AddAttribute(230, "class", "edu-seat edu-seat-empty");
                builder.OpenElement(231, "div");
                builder.AddAttribute(232, "class", "edu-seat-no");
                builder.AddContent(233, "Row ");
                builder.AddContent(234, row);
                builder.AddContent(235, ", column ");
                builder.AddContent(236, column);
                builder.CloseElement();
                builder.AddMarkupContent(238, "<div>Empty</div>");
                builder.CloseElement();
            }
        }
        builder.CloseElement();
    }

    private void BuildCandidates(RenderTreeBuilder builder)
    {
        builder.OpenComponent<StandardGrid<HallSeat>>(243);
        builder.AddComponentParameter(244, "Items", (IReadOnlyList<HallSeat>)seats);
        builder.AddComponentParameter(245, "OnRefresh", EventCallback.Factory.Create(this, LoadAsync));
        builder.AddComponentParameter(246, "FocusedRowEnabled", false);
        // Null parts, such as a seat without a student, add nothing, so such a row is still found
        // by its hall or subject.
        builder.AddComponentParameter(247, "SearchText", (Func<HallSeat, string>)(s =>
            $"{s.Room?.Code} {s.Room?.Name} {(s.Student == null ? null : ExamRules.RollOf(s.Student))} {s.Student?.SerialNumber} {s.Student?.Name} {s.Student?.Class?.Name} {s.ExamPaper?.Subject?.Name}"));
        builder.AddAttribute(248, "Columns", (RenderFragment)(columns =>
        {
            columns.OpenComponent<DxGridDataColumn>(249);
            columns.AddComponentParameter(250, "VisibleIndex", 0);
            // The dotted FieldName has the grid read the nested Room.Name property of each seat,
            // and the same holds for the Student and ExamPaper paths below.
            columns.AddComponentParameter(251, "FieldName", "Room.Name");
            columns.AddComponentParameter(252, "Caption", "Hall");
            columns.AddComponentParameter(253, "MinWidth", 160);
            columns.CloseComponent();

            columns.OpenComponent<DxGridDataColumn>(255);
            columns.AddComponentParameter(256, "VisibleIndex", 1);
            columns.AddComponentParameter(257, "FieldName", "SeatNumber");
            columns.AddComponentParameter(258, "Caption", "Seat no");
            columns.AddComponentParameter(259, "Width", "100px");
            columns.AddComponentParameter(260, "TextAlignment", GridTextAlignment.Right);
            columns.CloseComponent();

            columns.OpenComponent<DxGridDataColumn>(262);
            columns.AddComponentParameter(263, "VisibleIndex", 2);
            columns.AddComponentParameter(264, "FieldName", "SeatRow");
            columns.AddComponentParameter(265, "Caption", "Row");
            columns.AddComponentParameter(266, "Width", "80px");
            columns.AddComponentParameter(267, "TextAlignment", GridTextAlignment.Right);
            columns.CloseComponent();

            columns.OpenComponent<DxGridDataColumn>(269);
            columns.AddComponentParameter(270, "VisibleIndex", 3);
            columns.AddComponentParameter(271, "FieldName", "SeatColumn");
            columns.AddComponentParameter(272, "Caption", "Column");
            columns.AddComponentParameter(273, "Width", "90px");
            columns.AddComponentParameter(274, "TextAlignment", GridTextAlignment.Right);
            columns.CloseComponent();

            columns.OpenComponent<DxGridDataColumn>(276);
            columns.AddComponentParameter(277, "VisibleIndex", 4);
            columns.AddComponentParameter(278, "Caption", "Roll");
            columns.AddComponentParameter(279, "Width", "110px");
            columns.AddComponentParameter(280, "AllowSort", (bool?)false);
            // The roll comes from ExamRules.RollOf and has no field behind it, so sorting is
            // turned off for this column.
            columns.AddAttribute(281, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(cell => content =>
            {
                var student = ((HallSeat)cell.DataItem).Student;
                content.AddContent(282, student != null ? ExamRules.RollOf(student) : null);
            }));
            columns.CloseComponent();

            columns.OpenComponent<DxGridDataColumn>(284);
            columns.AddComponentParameter(285, "VisibleIndex", 5);
            columns.AddComponentParameter(286, "FieldName", "Student.Name");
            columns.AddComponentParameter(287, "Caption", "Name");
            columns.AddComponentParameter(288, "MinWidth", 200);
            columns.CloseComponent();

            columns.OpenComponent<DxGridDataColumn>(290);
            columns.AddComponentParameter(291, "VisibleIndex", 6);
            columns.AddComponentParameter(292, "FieldName", "Student.Class.Name");
            columns.AddComponentParameter(293, "Caption", "Class");
            columns.AddComponentParameter(294, "MinWidth", 150);
            columns.CloseComponent();

            columns.OpenComponent<DxGridDataColumn>(296);
            columns.AddComponentParameter(297, "VisibleIndex", 7);
            columns.AddComponentParameter(298, "FieldName", "ExamPaper.Subject.Name");
            columns.AddComponentParameter(299, "Caption", "Subject");
            columns.AddComponentParameter(300, "MinWidth", 150);
            columns.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>The exams shown in the picker: the live ones and any archived one being seen back.</summary>
    private IEnumerable<Exam> ExamChoices => exams.Where(e => e.IsActive || e.Id == examId);

    /// <summary>
    /// The first slot whose key equals sessionKey. It is null when the key is null or when the slot
    /// disappeared on reload.
    /// </summary>
    private SessionChoice? Session => sessions.FirstOrDefault(s => s.Key == sessionKey);

    /// <summary>
    /// Adds up the capacity of each picked hall found in halls; an id with no matching option adds
    /// 0. For example, picking halls with 40 and 30 seats gives 70.
    /// </summary>
    private int SeatsPicked => roomIds.Sum(id => halls.FirstOrDefault(h => h.Id == id)?.Seats ?? 0);

    /// <summary>The halls the session was seated in, ordered by code.</summary>
    private List<Room> AllocatedRooms => seats.Where(s => s.Room != null).Select(s => s.Room!).DistinctBy(r => r.Id).OrderBy(r => r.Code).ToList();

    /// <summary>The hall shown in the plan: the one picked, else the first seated.</summary>
    private int PlanRoomId => AllocatedRooms.Any(r => r.Id == planRoomId) ? planRoomId : AllocatedRooms.FirstOrDefault()?.Id ?? 0;

    /// <summary>
    /// Null when PlanRoomId is 0, which happens when no seat carries a Room. AllocatedRooms is
    /// rebuilt on every read.
    /// </summary>
    private Room? PlanRoom => AllocatedRooms.FirstOrDefault(r => r.Id == PlanRoomId);

    /// <summary>The classes the shown session seats, each with the tint its seats print on.</summary>
    private List<SchoolClass> SessionClasses => seats.Where(s => s.Student?.Class != null).Select(s => s.Student!.Class!)
        .DistinctBy(c => c.Id).OrderBy(c => c.Level).ThenBy(c => c.Code).ToList();

    /// <summary>The tint drawn on a class's seats - taken from the class's place in the session, six tints in
    /// turn.</summary>
    private int TintOf(int classId) => Math.Max(0, SessionClasses.FindIndex(c => c.Id == classId)) % 6;

    /// <summary>The classes the plan shows seats for, each with its tint.</summary>
    private IEnumerable<(SchoolClass Class, int Tint)> PlanClasses => SessionClasses
        .Where(c => seats.Any(s => s.RoomId == PlanRoomId && s.Student?.ClassId == c.Id))
        .Select(c => (c, TintOf(c.Id)));

    /// <summary>The print view of the session's seating.</summary>
    private string PrintUrl(SessionChoice session) =>
        $"/education/hall-allocation/print/{examId}/{session.Date:yyyyMMdd}/{(int)session.Session}";

    /// <summary>
    /// One exam slot: Papers is how many papers fall on that date and session, and Candidates is
    /// the number of studying students summed over the distinct classes sitting them.
    /// </summary>
    public sealed record SessionChoice(string Key, DateTime Date, ExamSession Session, int Papers, int Candidates)
    {
        /// <summary>
        /// Fixed once when the record is built, with the unit pluralised: 1 paper, 1 candidate, but
        /// 2 papers, 40 candidates.
        /// </summary>
        public string Text { get; } =
            $"{Date:dd-MMM-yyyy} - {ExamRules.Label(Session)} - {Papers} paper{(Papers == 1 ? "" : "s")}, {Candidates} candidate{(Candidates == 1 ? "" : "s")}";
    }

    /// <summary>
    /// A hall option: Seats is the room's ExamCapacity, and Text shows code, name and that
    /// capacity.
    /// </summary>
    public sealed record HallChoice(int Id, string Text, int Seats);

    /// <summary>
    /// Formats the date as yyyyMMdd, which drops the time of day, followed by a hyphen and the
    /// session's enum integer. Papers on the same day and session share a key whatever their times.
    /// </summary>
    private static string KeyOf(DateTime date, ExamSession session) => $"{date:yyyyMMdd}-{(int)session}";

    /// <summary>
    /// Reads the stored mix setting and picks the default exam among active ones. Unpublished exams
    /// come first because false orders before true, and then the latest start date wins; examId
    /// stays 0 when no exam is active.
    /// </summary>
    protected override async Task OnStartAsync(EducationDbContext context)
    {
        mix = (await FeeRules.SettingsAsync(context)).MixClassesInHall;
        examId = (await context.Exams.AsNoTracking().Where(e => e.IsActive)
            .OrderBy(e => e.IsPublished).ThenByDescending(e => e.StartDate).FirstOrDefaultAsync())?.Id ?? 0;
    }

    /// <summary>
    /// Rebuilds every list from the database and then reconciles the slot and hall picks with what
    /// was loaded.
    /// </summary>
    protected override async Task LoadDataAsync(EducationDbContext context)
    {
        // All exams, ties on start date broken by newest Id, so the order is stable.
        exams = await context.Exams.AsNoTracking().OrderByDescending(e => e.StartDate).ThenByDescending(e => e.Id).ToListAsync();
        // && binds tighter than ||, so a room qualifies as an active exam hall or as an already
        // picked room. A picked room that was later deactivated stays labelled and still counts in
        // SeatsPicked.
        halls = (await context.Rooms.AsNoTracking().Where(r => r.IsExamHall && r.IsActive || roomIds.Contains(r.Id))
            .OrderBy(r => r.Code).ToListAsync()).Select(r => new HallChoice(r.Id, $"{r.Code} - {r.Name} (seats {r.ExamCapacity})", r.ExamCapacity)).ToList();

        // Only date, session and class are needed per paper; examId 0 matches no papers and leaves
        // sessions empty.
        var papers = await context.ExamPapers.AsNoTracking().Where(p => p.ExamId == examId)
            .Select(p => new { p.ExamDate, p.Session, p.ClassId }).ToListAsync();

        // Each class is counted once even when it sits several papers.
        var classIds = papers.Select(p => p.ClassId).Distinct().ToList();
        // Fetches one class id per studying student and counts them in memory. For example, ids
        // [4, 4, 7] give {4: 2, 7: 1}, and a class with no studying students is simply absent.
        Dictionary<int, int> onRolls = (await context.Students.AsNoTracking()
            .Where(s => classIds.Contains(s.ClassId) && (int)s.Status == (int)StudentStatus.Studying)
            .Select(s => s.ClassId).ToListAsync()).GroupBy(id => id).ToDictionary(g => g.Key, g => g.Count());

        // Grouping on the date part joins papers scheduled at different times of the same day and
        // session into one slot, ordered by date and then by session.
        sessions = papers.GroupBy(p => new { p.ExamDate.Date, p.Session })
            .OrderBy(g => g.Key.Date).ThenBy(g => g.Key.Session)
            .Select(g => new SessionChoice(KeyOf(g.Key.Date, g.Key.Session), g.Key.Date, g.Key.Session, g.Count(),
                g.Select(p => p.ClassId).Distinct().Sum(id => onRolls.GetValueOrDefault(id)))).ToList();

        // A missing slot, for example after an exam change or a key from another exam, clears the
        // pick and every seat view.
        if (Session == null)
        {
            sessionKey = seatedKey = null;
            seats = [];
            notice = [];
            return;
        }

        // Loads the slot's seats from ExamRules.SeatsAsync and derives the notice lines from them,
        // so the two always match.
        seats = await ExamRules.SeatsAsync(context, examId, Session.Date, Session.Session);
        notice = ExamRules.NoticeLines(seats);
        // Runs only when the slot changed since the last copy, so a refresh or a reload after
        // allocating does not overwrite halls the user has picked.
        if (seatedKey != sessionKey)
        {
            seatedKey = sessionKey;
            // A seated slot's halls replace the picks, in the order they first appear in the
            // returned seats. An unseated slot keeps the previous picks, so the same halls carry
            // over to the next slot.
            if (seats.Count > 0)
                roomIds = seats.Select(s => s.RoomId).Distinct().ToList();
        }
    }

    /// <summary>
    /// Clearing seatedKey as well as sessionKey makes the next slot pick copy that slot's seated
    /// halls into roomIds.
    /// </summary>
    private Task ExamChangedAsync(int id)
    {
        examId = id;
        sessionKey = seatedKey = null;
        roomIds = [];
        return LoadAsync();
    }

    /// <summary>
    /// seatedKey is left as it was, so LoadDataAsync sees the new key and copies the new slot's
    /// halls.
    /// </summary>
    private Task SessionChangedAsync(string? key)
    {
        sessionKey = key;
        return LoadAsync();
    }

    private async Task AllocateAsync()
    {
        // The slot is captured before any await, so the run uses the slot that was current when
        // the button was pressed. The busy test turns away a second click.
        if (busy || Session is not { } session)
            return;
        busy = true;
        try
        {
            int seated;
            string? problem;
            // Allocation gets its own context from DbFactory, which is disposed before the page
            // reloads through LoadAsync.
            await using (var context = await DbFactory.CreateDbContextAsync())
            {
                (seated, problem) = await ExamRules.AllocateAsync(context, examId, session.Date, session.Session, roomIds, mix);
            }
            // A reported problem is shown and the page is not reloaded, so the seating already on
            // screen stays as it was.
            if (problem != null)
            {
                Toast(problem, ToastRenderStyle.Danger);
                return;
            }
            // Reloading first lets AllocatedRooms in the message count the halls of the new
            // seating.
            await LoadAsync();
            Toast($"{seated} candidates seated in {AllocatedRooms.Count} hall{(AllocatedRooms.Count == 1 ? "" : "s")}.", ToastRenderStyle.Success);
        }
        catch (Exception ex)
        {
            // GetBaseException shows the innermost exception's message, which is usually more
            // specific than a wrapper's.
            Toast("The seats could not be allocated: " + ex.GetBaseException().Message, ToastRenderStyle.Danger);
        }
        finally
        {
            // Runs on every path, including the early return after a problem, so the Allocate
            // button is enabled again.
            busy = false;
        }
    }

    /// <summary>
    /// Success toasts stay 4 seconds and every other style stays 9, giving errors more time to be
    /// read.
    /// </summary>
    private void Toast(string text, ToastRenderStyle style) => Toasts.ShowToast(new ToastOptions
    {
        Title = "Hall Allocation",
        Text = text,
        RenderStyle = style,
        DisplayTime = TimeSpan.FromSeconds(style == ToastRenderStyle.Success ? 4 : 9)
    });

    [Inject] private IToastNotificationService Toasts { get; set; } = default!;

    /// <summary>
    /// Applied to the page through [HallAllocationPage.PageRenderMode] and supplies the render mode
    /// RenderModes.InteractiveNoPrerender.
    /// </summary>
    private sealed class PageRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => Best.Core.Components.RenderModes.InteractiveNoPrerender;
    }
}
