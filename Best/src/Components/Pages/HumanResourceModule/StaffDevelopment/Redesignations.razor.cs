/*
 * Renders and drives the entry screen for redesignation records. Each record is a form naming a
 * trainee, a status, memo details and up to five new values (current and target position,
 * department, supervisor, track), and a grid lists the existing records. The render tree is built
 * by hand: BuildRenderTree hands BuildFields and BuildColumns to EntryScreen, and every editor
 * binds straight to Entity. OnLoadedAsync fills the six pick lists the combo boxes read, and Query
 * and ApplySearch shape the rows the grid lists. ValidateBeforeSaveAsync gates a save, UpdateAsync
 * merges the form into the tracked row, and AfterSavedAsync runs the apply workflow for a record
 * saved as CompletedByHR that is not yet applied.
 */
using System.Linq.Expressions;
using Best.Api.Contracts;
using Best.Core.Components;
using Best.Core.Components.Entry;
using Best.Core.Components.Pages;
using Best.Controls;
using Best.Core.Entry;
using DevExpress.Blazor;
using HumanResource.Data;
using HumanResource.Models;
using HumanResource.Services.Development;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;

namespace Best.Components.Pages.HumanResourceModule.StaffDevelopment;

/// <summary>
/// The page is reachable only under the "PageAccess" policy. It is served at the route below, with
/// the render mode given by the nested attribute class at the end of this class.
/// </summary>
[Authorize(Policy = "PageAccess")]
[Route("/human-resource/redesignations")]
[Redesignations.InteractiveNoPrerender]
public class Redesignations : DevelopmentEntryPage<Redesignation>
{
    /// <summary>
    /// Pairs a property name with the CSS selector of the input that edits it. Each selector is the
    /// InputId given to that editor, prefixed with '#': "redesignationTraineeInput" and
    /// "redesignationStatusInput" in BuildFormItems. Renaming an InputId without changing it here
    /// breaks the pairing.
    /// </summary>
    private static readonly (string, string)[] ValidatedFields =
    [
        (nameof(Redesignation.TraineeId), "#redesignationTraineeInput"),
        (nameof(Redesignation.Status), "#redesignationStatusInput"),
    ];

    /// <summary>
    /// The lists start empty, so a render that happens before OnLoadedAsync finishes shows empty
    /// combo boxes instead of failing. OnLoadedAsync replaces each list with a new instance rather
    /// than filling it in place.
    /// </summary>
    List<PickItem> trainees = [], memoTypes = [], positions = [], departments = [], supervisors = [], tracks = [];

    protected override string SequenceKey => "Redesignation";
    protected override string SerialPrefix => "RD";
    protected override string EntityLabel => "redesignation";

    /// <summary>
    /// Sequence numbers are fixed literals, so Blazor's diff can match frames from one render to
    /// the next. Don't compute them or reuse one for a different frame.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A disabled page renders only NotFoundContent and returns before EntryScreen, so no form,
        // grid or lookup binding is built.
        if (Disabled)
        {
            builder.OpenComponent<NotFoundContent>(0);
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<EntryScreen>(1);
        builder.AddComponentParameter(2, "Title", "Redesignations");
        // The page passes itself as IEntryScreen so the shared screen can call back into the
        // overrides below.
        builder.AddComponentParameter(3, "Page", (IEntryScreen)this);
        builder.AddComponentParameter(4, "ValidatedFields", ValidatedFields);
        builder.AddAttribute(5, "Fields", (RenderFragment)BuildFields);
        // Sequence 221 follows the last number used inside the field fragments (6 to 220). The
        // column builder then continues from 222.
        builder.AddAttribute(221, "Columns", (RenderFragment)BuildColumns);
        builder.CloseComponent();
    }

    /// <summary>
    /// Adapts a plain fragment to a parameter that expects a fragment taking a context value. The
    /// context argument is ignored, and the same fragment is returned for any value.
    /// </summary>
    private static RenderFragment<object> Content(RenderFragment fragment) => _ => fragment;

    private void BuildFields(RenderTreeBuilder builder)
    {
        // All form items are laid out inside one DxFormLayout, with captions placed above their
        // editors.
        builder.OpenComponent<DxFormLayout>(6);
        builder.AddComponentParameter(7, "CssClass", "w-100 floating-form");
        builder.AddComponentParameter(8, "CaptionPosition", CaptionPosition.Vertical);
        builder.AddAttribute(9, "ChildContent", (RenderFragment)BuildFormItems);
        builder.CloseComponent();
    }

    /// <summary>
    /// Items appear in the order they are opened. The ColSpanMd values add up across a 12-column
    /// row: for example 2 + 4 + 3 + 3 fills the first row with the serial, trainee, status and
    /// effective date.
    /// </summary>
    private void BuildFormItems(RenderTreeBuilder layout)
    {
        layout.OpenComponent<DxFormLayoutItem>(10);
        layout.AddComponentParameter(11, "Caption", "Redesignation No");
        layout.AddComponentParameter(12, "ColSpanMd", 2);
        layout.AddAttribute(13, "ChildContent", Content(item =>
        {
            // The serial stays editable. When it is empty, the NullText tells the user it will be
            // filled on save.
            item.OpenComponent<DxTextBox>(14);
            item.AddComponentParameter(15, "InputId", SerialInputId);
            item.AddComponentParameter(16, "NullText", "#auto on save");
            item.AddComponentParameter(17, "Text", Entity.SerialNumber);
            item.AddComponentParameter(18, "TextChanged", EventCallback.Factory.Create<string>(this, v => Entity.SerialNumber = v));
            item.AddComponentParameter(19, "TextExpression", (Expression<Func<string>>)(() => Entity.SerialNumber));
            item.CloseComponent();
        }));
        layout.CloseComponent();

        layout.OpenComponent<DxFormLayoutItem>(21);
        layout.AddComponentParameter(22, "Caption", "Trainee");
        layout.AddComponentParameter(23, "ColSpanMd", 4);
        layout.AddAttribute(24, "ChildContent", Content(item =>
        {
            // The trainee picker reads the list loaded by OnLoadedAsync. Its int binding means an
            // unchosen trainee is 0, not null.
            item.OpenComponent<LookupComboBox<PickItem>>(25);
            item.AddComponentParameter(26, "Data", trainees);
            item.AddComponentParameter(27, "InputId", "redesignationTraineeInput");
            item.AddComponentParameter(28, "NullText", "#who");
            item.AddComponentParameter(29, "ItemLabel", "trainee");
            // Once the record is applied, the trainee can no longer be changed. The same rule
            // disables status and every new-value picker, while the memo fields, dates and notes
            // stay editable.
            item.AddComponentParameter(30, "Enabled", !Entity.Applied);
            item.AddComponentParameter(31, "Value", Entity.TraineeId);
            item.AddComponentParameter(32, "ValueChanged", EventCallback.Factory.Create<int>(this, v => Entity.TraineeId = v));
            item.AddComponentParameter(33, "ValueExpression", (Expression<Func<int>>)(() => Entity.TraineeId));
            item.CloseComponent();
            // Shows validation messages for TraineeId, found by the same expression given as
            // ValueExpression above.
            item.OpenComponent<ValidationMessage<int>>(35);
            item.AddComponentParameter(36, "For", (Expression<Func<int>>)(() => Entity.TraineeId));
            item.CloseComponent();
        }));
        layout.CloseComponent();

        layout.OpenComponent<DxFormLayoutItem>(38);
        layout.AddComponentParameter(39, "Caption", "Status");
        layout.AddComponentParameter(40, "ColSpanMd", 3);
        layout.AddAttribute(41, "ChildContent", Content(item =>
        {
            // The status enum drives both validation and the apply step. CompletedByHR needs an
            // effective date in ValidateBeforeSaveAsync and triggers the workflow in
            // AfterSavedAsync.
            item.OpenComponent<EnumComboBox<RedesignationStatus>>(42);
            item.AddComponentParameter(43, "InputId", "redesignationStatusInput");
            item.AddComponentParameter(44, "CssClass", "required-field");
            item.AddComponentParameter(45, "NullText", "#where it stands");
            item.AddComponentParameter(46, "Enabled", !Entity.Applied);
            item.AddComponentParameter(47, "Value", Entity.Status);
            item.AddComponentParameter(48, "ValueChanged", EventCallback.Factory.Create<RedesignationStatus>(this, v => Entity.Status = v));
            item.AddComponentParameter(49, "ValueExpression", (Expression<Func<RedesignationStatus>>)(() => Entity.Status));
            item.CloseComponent();
            item.OpenComponent<ValidationMessage<RedesignationStatus>>(51);
            item.AddComponentParameter(52, "For", (Expression<Func<RedesignationStatus>>)(() => Entity.Status));
            item.CloseComponent();
        }));
        layout.CloseComponent();

        layout.OpenComponent<DxFormLayoutItem>(54);
        layout.AddComponentParameter(55, "Caption", "With Effect From");
        layout.AddComponentParameter(56, "ColSpanMd", 3);
        layout.AddAttribute(57, "ChildContent", Content(item =>
        {
            // EffectiveDate is nullable, and a Draft record may leave it empty. Only a
            // CompletedByHR record is held back without it.
            item.OpenComponent<AppDateEdit<DateTime?>>(58);
            item.AddComponentParameter(59, "InputId", "redesignationEffectiveInput");
            item.AddComponentParameter(60, "Date", Entity.EffectiveDate);
            item.AddComponentParameter(61, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, v => Entity.EffectiveDate = v));
            item.AddComponentParameter(62, "DateExpression", (Expression<Func<DateTime?>>)(() => Entity.EffectiveDate));
            item.CloseComponent();
        }));
        layout.CloseComponent();

        layout.OpenComponent<DxFormLayoutItem>(64);
        layout.AddComponentParameter(65, "Caption", "Memo Type");
        layout.AddComponentParameter(66, "ColSpanMd", 3);
        layout.AddAttribute(67, "ChildContent", Content(item =>
        {
            // Memo type is optional: it binds through NullableValue, and its clear button lets the
            // user set it back to null.
            item.OpenComponent<LookupComboBox<PickItem>>(68);
            item.AddComponentParameter(69, "Data", memoTypes);
            item.AddComponentParameter(70, "CssClass", "");
            item.AddComponentParameter(71, "InputId", "redesignationMemoTypeInput");
            item.AddComponentParameter(72, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Auto);
            item.AddComponentParameter(73, "NullText", "#memo type - or +");
            item.AddComponentParameter(74, "ItemLabel", "memo type");
            // After an item is added through the quick-add content, every lookup list is reloaded,
            // not just memo types. The new entry then appears in the list.
            item.AddComponentParameter(75, "Added", EventCallback.Factory.Create<int>(this, _ => ReloadLookupsAsync()));
            item.AddComponentParameter(76, "NullableValue", Entity.MemoTypeId);
            item.AddComponentParameter(77, "NullableValueChanged", EventCallback.Factory.Create<int?>(this, v => Entity.MemoTypeId = v));
            item.AddComponentParameter(78, "NullableValueExpression", (Expression<Func<int?>>)(() => Entity.MemoTypeId));
            // The combo box supplies the callback, which this fragment receives as 'saved'. The
            // quick-add form's OnSaved forwards the new id to it, so the combo box can learn what
            // was created.
            item.AddAttribute(79, "AddContent", (RenderFragment<EventCallback<int>>)(saved => add =>
            {
                add.OpenComponent<DevelopmentLookupQuickAdd>(80);
                add.AddComponentParameter(81, "Kind", DevelopmentLookupKind.MemoType);
                add.AddComponentParameter(82, "OnSaved", EventCallback.Factory.Create<int>(this, saved));
                add.CloseComponent();
            }));
            item.CloseComponent();
        }));
        layout.CloseComponent();

        layout.OpenComponent<DxFormLayoutItem>(84);
        layout.AddComponentParameter(85, "Caption", "Memo Ref");
        layout.AddComponentParameter(86, "ColSpanMd", 3);
        layout.AddAttribute(87, "ChildContent", Content(item =>
        {
            item.OpenComponent<DxTextBox>(88);
            item.AddComponentParameter(89, "InputId", "redesignationMemoRefInput");
            item.AddComponentParameter(90, "NullText", "#memo reference");
            item.AddComponentParameter(91, "Text", Entity.MemoRef);
            item.AddComponentParameter(92, "TextChanged", EventCallback.Factory.Create<string>(this, v => Entity.MemoRef = v));
            item.AddComponentParameter(93, "TextExpression", (Expression<Func<string>>)(() => Entity.MemoRef));
            item.CloseComponent();
        }));
        layout.CloseComponent();

        layout.OpenComponent<DxFormLayoutItem>(95);
        layout.AddComponentParameter(96, "Caption", "Memo Date");
        layout.AddComponentParameter(97, "ColSpanMd", 3);
        layout.AddAttribute(98, "ChildContent", Content(item =>
        {
            item.OpenComponent<AppDateEdit<DateTime?>>(99);
            item.AddComponentParameter(100, "InputId", "redesignationMemoDateInput");
            item.AddComponentParameter(101, "Date", Entity.MemoDate);
            item.AddComponentParameter(102, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, v => Entity.MemoDate = v));
            item.AddComponentParameter(103, "DateExpression", (Expression<Func<DateTime?>>)(() => Entity.MemoDate));
            item.CloseComponent();
        }));
        layout.CloseComponent();

        layout.OpenComponent<DxFormLayoutItem>(105);
        layout.AddComponentParameter(106, "ColSpanMd", 3);
        layout.AddAttribute(107, "ChildContent", Content(item =>
        {
            // The layout item is always opened, so the row keeps its three columns. The badge
            // inside appears only when the record has been applied.
            if (Entity.Applied)
            {
                item.OpenComponent<StatusBadge>(108);
                item.AddComponentParameter(109, "Tone", BadgeTone.Ok);
                item.AddComponentParameter(110, "Text", "Written onto the trainee");
                item.AddComponentParameter(111, "Id", "redesignationApplied");
                item.AddComponentParameter(112, "CssClass", "mt-4");
                item.CloseComponent();
            }
        }));
        layout.CloseComponent();

        // Each picker in this group binds a nullable id. Null means that value stays as it is, and
        // ValidateBeforeSaveAsync rejects a record where all five are null.
        layout.OpenComponent<DxFormLayoutGroup>(114);
        layout.AddComponentParameter(115, "Caption", "New values (empty = unchanged)");
        layout.AddComponentParameter(116, "ColSpanMd", 12);
        layout.AddAttribute(117, "ChildContent", (RenderFragment)BuildNewValueItems);
        layout.CloseComponent();

        // The read-only "Before" box is rendered only when PreviousValues holds text. This form
        // never sets that text, and UpdateAsync keeps the stored value over whatever the form
        // holds.
        if (!string.IsNullOrEmpty(Entity.PreviousValues))
        {
            layout.OpenComponent<DxFormLayoutItem>(201);
            layout.AddComponentParameter(202, "Caption", "Before");
            layout.AddComponentParameter(203, "ColSpanMd", 12);
            layout.AddAttribute(204, "ChildContent", Content(item =>
            {
                item.OpenComponent<DxTextBox>(205);
                item.AddComponentParameter(206, "Text", Entity.PreviousValues);
                item.AddComponentParameter(207, "ReadOnly", true);
                item.AddComponentParameter(208, "InputId", "redesignationBeforeInput");
                item.AddComponentParameter(209, "data-vk-skip-autofocus", true);
                item.CloseComponent();
            }));
            layout.CloseComponent();
        }

        layout.OpenComponent<DxFormLayoutItem>(210);
        layout.AddComponentParameter(211, "Caption", "Notes");
        layout.AddComponentParameter(212, "ColSpanMd", 12);
        layout.AddAttribute(213, "ChildContent", Content(item =>
        {
            item.OpenComponent<DxMemo>(214);
            item.AddComponentParameter(215, "InputId", "redesignationNotesInput");
            item.AddComponentParameter(216, "Rows", 2);
            item.AddComponentParameter(217, "NullText", "#why, and anything HR needs");
            item.AddComponentParameter(218, "Text", Entity.Notes);
            item.AddComponentParameter(219, "TextChanged", EventCallback.Factory.Create<string>(this, v => Entity.Notes = v));
            item.AddComponentParameter(220, "TextExpression", (Expression<Func<string>>)(() => Entity.Notes));
            item.CloseComponent();
        }));
        layout.CloseComponent();
    }

    /// <summary>
    /// Every picker here is disabled once the record is applied. Current and target position read
    /// the same positions list, so a position added through the current-position quick add also
    /// shows up under target after the reload.
    /// </summary>
    private void BuildNewValueItems(RenderTreeBuilder group)
    {
        group.OpenComponent<DxFormLayoutItem>(118);
        group.AddComponentParameter(119, "Caption", "Current Position");
        group.AddComponentParameter(120, "ColSpanMd", 4);
        group.AddAttribute(121, "ChildContent", Content(item =>
        {
            item.OpenComponent<LookupComboBox<PickItem>>(122);
            item.AddComponentParameter(123, "Data", positions);
            item.AddComponentParameter(124, "CssClass", "");
            item.AddComponentParameter(125, "InputId", "redesignationCurrentInput");
            item.AddComponentParameter(126, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Auto);
            item.AddComponentParameter(127, "NullText", "#new current position - or +");
            item.AddComponentParameter(128, "ItemLabel", "position");
            // Only the current-position picker offers quick add; its Added callback reloads all
            // lookups.
            item.AddComponentParameter(129, "Added", EventCallback.Factory.Create<int>(this, _ => ReloadLookupsAsync()));
            item.AddComponentParameter(130, "Enabled", !Entity.Applied);
            item.AddComponentParameter(131, "NullableValue", Entity.NewCurrentPositionId);
            item.AddComponentParameter(132, "NullableValueChanged", EventCallback.Factory.Create<int?>(this, v => Entity.NewCurrentPositionId = v));
            item.AddComponentParameter(133, "NullableValueExpression", (Expression<Func<int?>>)(() => Entity.NewCurrentPositionId));
            item.AddAttribute(134, "AddContent", (RenderFragment<EventCallback<int>>)(saved => add =>
            {
                add.OpenComponent<PositionQuickAdd>(135);
                add.AddComponentParameter(136, "OnSaved", EventCallback.Factory.Create<int>(this, saved));
                add.CloseComponent();
            }));
            item.CloseComponent();
        }));
        group.CloseComponent();

        group.OpenComponent<DxFormLayoutItem>(138);
        group.AddComponentParameter(139, "Caption", "Target Position");
        group.AddComponentParameter(140, "ColSpanMd", 4);
        group.AddAttribute(141, "ChildContent", Content(item =>
        {
            // Target position has no quick add and no Added callback. A new position comes from
            // the current-position picker or from elsewhere.
            item.OpenComponent<LookupComboBox<PickItem>>(142);
            item.AddComponentParameter(143, "Data", positions);
            item.AddComponentParameter(144, "CssClass", "");
            item.AddComponentParameter(145, "InputId", "redesignationTargetInput");
            item.AddComponentParameter(146, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Auto);
            item.AddComponentParameter(147, "NullText", "#new target position");
            item.AddComponentParameter(148, "ItemLabel", "position");
            item.AddComponentParameter(149, "Enabled", !Entity.Applied);
            item.AddComponentParameter(150, "NullableValue", Entity.NewTargetPositionId);
            item.AddComponentParameter(151, "NullableValueChanged", EventCallback.Factory.Create<int?>(this, v => Entity.NewTargetPositionId = v));
            item.AddComponentParameter(152, "NullableValueExpression", (Expression<Func<int?>>)(() => Entity.NewTargetPositionId));
            item.CloseComponent();
        }));
        group.CloseComponent();

        group.OpenComponent<DxFormLayoutItem>(154);
        group.AddComponentParameter(155, "Caption", "Department");
        group.AddComponentParameter(156, "ColSpanMd", 4);
        group.AddAttribute(157, "ChildContent", Content(item =>
        {
            item.OpenComponent<LookupComboBox<PickItem>>(158);
            item.AddComponentParameter(159, "Data", departments);
            item.AddComponentParameter(160, "CssClass", "");
            item.AddComponentParameter(161, "InputId", "redesignationDepartmentInput");
            item.AddComponentParameter(162, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Auto);
            item.AddComponentParameter(163, "NullText", "#new department");
            item.AddComponentParameter(164, "ItemLabel", "department");
            item.AddComponentParameter(165, "Enabled", !Entity.Applied);
            item.AddComponentParameter(166, "NullableValue", Entity.NewDepartmentId);
            item.AddComponentParameter(167, "NullableValueChanged", EventCallback.Factory.Create<int?>(this, v => Entity.NewDepartmentId = v));
            item.AddComponentParameter(168, "NullableValueExpression", (Expression<Func<int?>>)(() => Entity.NewDepartmentId));
            item.CloseComponent();
        }));
        group.CloseComponent();

        group.OpenComponent<DxFormLayoutItem>(170);
        group.AddComponentParameter(171, "Caption", "Supervisor (DS)");
        group.AddComponentParameter(172, "ColSpanMd", 4);
        group.AddAttribute(173, "ChildContent", Content(item =>
        {
            // The supervisor list holds only people with IsSupervisor set, as filtered in
            // OnLoadedAsync.
            item.OpenComponent<LookupComboBox<PickItem>>(174);
            item.AddComponentParameter(175, "Data", supervisors);
            item.AddComponentParameter(176, "CssClass", "");
            item.AddComponentParameter(177, "InputId", "redesignationSupervisorInput");
            item.AddComponentParameter(178, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Auto);
            item.AddComponentParameter(179, "NullText", "#new supervisor");
            item.AddComponentParameter(180, "ItemLabel", "supervisor");
            item.AddComponentParameter(181, "Enabled", !Entity.Applied);
            item.AddComponentParameter(182, "NullableValue", Entity.NewSupervisorId);
            item.AddComponentParameter(183, "NullableValueChanged", EventCallback.Factory.Create<int?>(this, v => Entity.NewSupervisorId = v));
            item.AddComponentParameter(184, "NullableValueExpression", (Expression<Func<int?>>)(() => Entity.NewSupervisorId));
            item.CloseComponent();
        }));
        group.CloseComponent();

        group.OpenComponent<DxFormLayoutItem>(186);
        group.AddComponentParameter(187, "Caption", "Track");
        group.AddComponentParameter(188, "ColSpanMd", 4);
        group.AddAttribute(189, "ChildContent", Content(item =>
        {
            item.OpenComponent<LookupComboBox<PickItem>>(190);
            item.AddComponentParameter(191, "Data", tracks);
            item.AddComponentParameter(192, "CssClass", "");
            item.AddComponentParameter(193, "InputId", "redesignationTrackInput");
            item.AddComponentParameter(194, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Auto);
            item.AddComponentParameter(195, "NullText", "#new track");
            item.AddComponentParameter(196, "ItemLabel", "track");
            item.AddComponentParameter(197, "Enabled", !Entity.Applied);
            item.AddComponentParameter(198, "NullableValue", Entity.NewTrackId);
            item.AddComponentParameter(199, "NullableValueChanged", EventCallback.Factory.Create<int?>(this, v => Entity.NewTrackId = v));
            item.AddComponentParameter(200, "NullableValueExpression", (Expression<Func<int?>>)(() => Entity.NewTrackId));
            item.CloseComponent();
        }));
        group.CloseComponent();
    }

    /// <summary>
    /// FieldName strings are property paths on Redesignation. "Trainee.Employee.Name" and
    /// "NewCurrentPosition.Title" need the Include and ThenInclude calls in Query, or those cells
    /// stay empty.
    /// </summary>
    private void BuildColumns(RenderTreeBuilder grid)
    {
        grid.OpenComponent<DxGridDataColumn>(222);
        grid.AddComponentParameter(223, "VisibleIndex", 0);
        grid.AddComponentParameter(224, "FieldName", "SerialNumber");
        grid.AddComponentParameter(225, "Caption", "Redesignation No");
        grid.AddComponentParameter(226, "Width", "135px");
        grid.CloseComponent();

        grid.OpenComponent<DxGridDataColumn>(228);
        grid.AddComponentParameter(229, "VisibleIndex", 1);
        grid.AddComponentParameter(230, "FieldName", "Trainee.Employee.Name");
        grid.AddComponentParameter(231, "Caption", "Trainee");
        grid.AddComponentParameter(232, "MinWidth", 160);
        grid.CloseComponent();

        grid.OpenComponent<DxGridDataColumn>(234);
        grid.AddComponentParameter(235, "VisibleIndex", 2);
        grid.AddComponentParameter(236, "FieldName", "NewCurrentPosition.Title");
        grid.AddComponentParameter(237, "Caption", "New position");
        grid.AddComponentParameter(238, "MinWidth", 160);
        grid.CloseComponent();

        // The status column goes through EnumColumn instead of a plain data column, with no
        // caption set here.
        grid.OpenComponent<EnumColumn<RedesignationStatus>>(240);
        grid.AddComponentParameter(241, "VisibleIndex", 3);
        grid.AddComponentParameter(242, "FieldName", "Status");
        grid.AddComponentParameter(243, "Width", "140px");
        grid.CloseComponent();

        grid.OpenComponent<DateColumn>(245);
        grid.AddComponentParameter(246, "VisibleIndex", 4);
        grid.AddComponentParameter(247, "FieldName", "EffectiveDate");
        grid.AddComponentParameter(248, "Caption", "W.e.f.");
        grid.CloseComponent();

        grid.OpenComponent<DxGridDataColumn>(250);
        grid.AddComponentParameter(251, "VisibleIndex", 5);
        grid.AddComponentParameter(252, "FieldName", "MemoRef");
        grid.AddComponentParameter(253, "Caption", "Memo");
        grid.AddComponentParameter(254, "Width", "110px");
        grid.CloseComponent();

        // The Applied column binds the raw flag, in a narrow fixed width.
        grid.OpenComponent<DxGridDataColumn>(256);
        grid.AddComponentParameter(257, "VisibleIndex", 6);
        grid.AddComponentParameter(258, "FieldName", "Applied");
        grid.AddComponentParameter(259, "Width", "80px");
        grid.CloseComponent();

        // Each row gets a print link built from its Id. For example, Id 42 gives
        // "/human-resource/development-print/redesignation/42".
        grid.OpenComponent<PrintColumn<Redesignation>>(261);
        grid.AddComponentParameter(262, "HrefFor", (Func<Redesignation, string>)(r => $"/human-resource/development-print/redesignation/{r.Id}"));
        grid.AddComponentParameter(263, "Title", "Preview and print the redesignation memo (Ctrl+P)");
        grid.CloseComponent();

        // Audit columns are added last, after the print column.
        grid.OpenComponent<AuditColumns>(265);
        grid.CloseComponent();
    }

    /// <summary>
    /// Looks up the trainee's display text in the loaded pick list by TraineeId. If the list has no
    /// match, for example before lookups load or for a trainee outside the list, it falls back to
    /// the serial number.
    /// </summary>
    protected override string DisplayName(Redesignation entity) =>
        trainees.FirstOrDefault(d => d.Id == entity.TraineeId)?.Display ?? entity.SerialNumber;

    /// <summary>
    /// A new record starts Draft with today's memo date and no effective date. Switching it to
    /// CompletedByHR therefore fails validation until a date is given.
    /// </summary>
    protected override Redesignation CreateNew() => new()
    {
        Status = RedesignationStatus.Draft,
        MemoDate = Today,
    };

    /// <summary>
    /// The awaits run one after another because they share one DbContext, and EF Core does not
    /// allow concurrent operations on one context. Memo types and tracks come from the same lookup
    /// call with different kinds.
    /// </summary>
    protected override async Task OnLoadedAsync(HumanResourceDbContext context)
    {
        trainees = await TraineePicksAsync(context);
        memoTypes = await DevelopmentPicks.LookupsAsync(context, DevelopmentLookupKind.MemoType);
        positions = await DevelopmentPicks.PositionsAsync(context);
        departments = await DevelopmentPicks.DepartmentsAsync(context);
        // Only rows with IsSupervisor set are offered as a new supervisor.
        supervisors = await DevelopmentPicks.PeopleAsync(context, r => r.IsSupervisor);
        tracks = await DevelopmentPicks.LookupsAsync(context, DevelopmentLookupKind.Track);
    }

    // At least one new value is required, and "Completed" needs an "effective from" date so
    // the change has a place in time.
    protected override Task<bool> ValidateBeforeSaveAsync()
    {
        // Only the five new-value ids count; memo type, memo ref and notes don't satisfy this
        // check. For example, a record with only NewTrackId = 3 set passes, and one with all five
        // null is refused.
        if (!Entity.NewCurrentPositionId.HasValue
            && !Entity.NewTargetPositionId.HasValue
            && !Entity.NewDepartmentId.HasValue
            && !Entity.NewSupervisorId.HasValue
            && !Entity.NewTrackId.HasValue)
        {
            // ShowError reports the problem, and the false result stops the save. This check runs
            // first, so a record that also lacks an effective date reports the missing new values
            // first.
            ShowError("Give at least one new value - a position, department, supervisor or track.");
            return Task.FromResult(false);
        }

        // A Draft record with no effective date passes. A CompletedByHR record passes only once
        // EffectiveDate has a value.
        if (Entity.Status == RedesignationStatus.CompletedByHR && Entity.EffectiveDate is null)
        {
            ShowError("Give the date it takes effect before marking it completed.");
            return Task.FromResult(false);
        }

        return Task.FromResult(true);
    }

    // Marking the redesignation completed writes the new values onto the trainee. Editing a
    // redesignation that has already been applied does not apply it a second time.
    protected override async Task AfterSavedAsync(Redesignation entity, bool wasEditing)
    {
        // The condition reads the saved entity's own Applied flag. A CompletedByHR record that is
        // already applied skips the workflow, and any other status never reaches it.
        if (entity.Status == RedesignationStatus.CompletedByHR && !entity.Applied)
        {
            // A fresh context is created from the factory, not the one used for the save, and
            // 'await using' disposes it when the method ends. Only the id is passed, so the
            // workflow works from the stored row, not from the form's copy.
            await using var context = await DbFactory.CreateDbContextAsync();
            await DevelopmentWorkflow.ApplyRedesignationAsync(context, entity.Id);
            ShowInfo("The new values are now on the trainee.");
        }
    }

    // Copies the form's scalars onto the tracked row. The apply flags are written only by the
    // After-Save-As-Complete step, so the save merge never resets them.
    protected override async Task UpdateAsync(HumanResourceDbContext context, Redesignation entity)
    {
        // FirstAsync throws if no row has this Id. A record deleted in the meantime fails the
        // update instead of being silently recreated.
        var db = await context.Redesignations.FirstAsync(r => r.Id == entity.Id);
        // SetValues copies every matching scalar property from the form copy, including Applied
        // and PreviousValues. Both are captured first and written back afterwards. Example: the
        // stored row has Applied = true and the form's copy still says false; after SetValues the
        // row reads false, and the restore puts it back to true.
        var applied = db.Applied;
        var previousValues = db.PreviousValues;
        context.Entry(db).CurrentValues.SetValues(entity);
        db.Applied = applied;
        db.PreviousValues = previousValues;
    }

    /// <summary>
    /// LikePattern builds the pattern from the typed text. A row matches when its serial, its
    /// trainee's employee name or its memo ref matches, and EF Core translates each test to SQL
    /// LIKE.
    /// </summary>
    protected override IQueryable<Redesignation> ApplySearch(IQueryable<Redesignation> query, string text)
    {
        var pattern = LikePattern(text);
        return query.Where(r => EF.Functions.Like(r.SerialNumber, pattern)
                                || EF.Functions.Like(r.Trainee.Employee.Name, pattern)
                                || EF.Functions.Like(r.MemoRef, pattern));
    }

    /// <summary>
    /// The row set is passed to InScope with TraineeId as the key selector. Newest CreatedUtc comes
    /// first, and Id breaks ties so rows with equal timestamps keep a stable order.
    /// </summary>
    protected override IQueryable<Redesignation> Query(HumanResourceDbContext context) =>
        InScope(context.Redesignations
            .Include(r => r.Trainee).ThenInclude(t => t.Employee)
            .Include(r => r.NewCurrentPosition), r => r.TraineeId)
        .OrderByDescending(r => r.CreatedUtc).ThenByDescending(r => r.Id);

    /// <summary>
    /// Only scalar properties are copied. Trainee and NewCurrentPosition stay null on the clone
    /// even when the source had them loaded, so code that reads a clone must not rely on those
    /// navigations.
    /// </summary>
    protected override Redesignation Clone(Redesignation r) => new()
    {
        // Identity and audit columns travel too, so a history row keeps its serial, its id
        // and who last changed it.
        Id = r.Id,
        SerialNumber = r.SerialNumber,
        CreatedUtc = r.CreatedUtc,
        CreatedBy = r.CreatedBy,
        UpdatedUtc = r.UpdatedUtc,
        UpdatedBy = r.UpdatedBy,
        TraineeId = r.TraineeId,
        MemoTypeId = r.MemoTypeId,
        MemoRef = r.MemoRef,
        MemoDate = r.MemoDate,
        EffectiveDate = r.EffectiveDate,
        Status = r.Status,
        NewCurrentPositionId = r.NewCurrentPositionId,
        NewTargetPositionId = r.NewTargetPositionId,
        NewDepartmentId = r.NewDepartmentId,
        NewSupervisorId = r.NewSupervisorId,
        NewTrackId = r.NewTrackId,
        PreviousValues = r.PreviousValues,
        Applied = r.Applied,
        Notes = r.Notes,
    };

    /// <summary>
    /// Builds one '|'-separated string of the editable values. string.Join writes null as an empty
    /// string, and dates use the round-trip "o" format, so two equal records always give equal
    /// text. Id, SerialNumber, Applied, PreviousValues and the audit fields are left out, so
    /// changing only those does not change the fingerprint. Example: TraineeId 5 with no memo type
    /// starts "5||".
    /// </summary>
    protected override string Fingerprint(Redesignation e) => string.Join("|", [
        e.TraineeId, e.MemoTypeId, e.MemoRef, e.MemoDate?.ToString("o"), e.EffectiveDate?.ToString("o"),
        e.Status, e.NewCurrentPositionId, e.NewTargetPositionId, e.NewDepartmentId, e.NewSupervisorId,
        e.NewTrackId, e.Notes]);

    /// <summary>
    /// The getter-only property is initialised once per page instance. It mirrors the grid columns
    /// and adds memo date and the "Before" text, which the grid doesn't show. The ?. operators keep
    /// export from failing on rows whose navigations weren't loaded.
    /// </summary>
    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Redesignation No", e => e.SerialNumber),
        Col("Trainee", e => e.Trainee?.Employee?.Name),
        Col("New position", e => e.NewCurrentPosition?.Display),
        Col("Status", e => EnumOption<RedesignationStatus>.Label(e.Status)),
        Col("W.e.f.", e => e.EffectiveDate),
        Col("Memo", e => e.MemoRef),
        Col("Memo date", e => e.MemoDate),
        Col("Applied", e => e.Applied),
        Col("Before", e => e.PreviousValues),
    ];

    /// <summary>
    /// Nesting the attribute inside the page lets the class declaration apply it as
    /// Redesignations.InteractiveNoPrerender. It only overrides Mode to return the shared
    /// InteractiveNoPrerender render mode.
    /// </summary>
    private sealed class InteractiveNoPrerenderAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
    }
}
