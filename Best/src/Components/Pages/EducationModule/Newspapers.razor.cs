/*
 * Provides the maintenance screen for the newspapers the institution takes, built by hand on the
 * render tree. It shows a not-found view or a module-off notice, and otherwise an EntryScreen fed
 * with the form fields, the grid columns and the fields to validate. On load it reads every hostel
 * for the hostel dropdown and every active paper for a totals line under the form. After each save
 * it reloads the active papers. Before a save, it trims the name and language and stores blank
 * optional text as null. Search, the grid query, Clone, Fingerprint and the export columns supply
 * the per-entity details that the EduEntryPage base class asks for.
 */
using System.Linq.Expressions;
using Best.Controls;
using Best.Core.Components;
using Best.Core.Components.Entry;
using Best.Core.Components.Pages;
using Best.Core.Entry;
using DevExpress.Blazor;
using Education.Data;
using Education.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;

namespace Best.Components.Pages.EducationModule;

/// <summary>Education module - the newspapers the institution takes.</summary>
[Authorize(Policy = "PageAccess")]
[Route("/education/newspapers")]
[Newspapers.InteractiveNoPrerenderModeAttribute]
public class Newspapers : EduEntryPage<Newspaper>
{
    /// <summary>
    /// All hostels ordered by Code, including inactive ones, so that HostelChoices can still offer
    /// a turned-off hostel the current row points at.
    /// </summary>
    private List<Hostel> hostels = [];
    /// <summary>
    /// Untracked copies of the active papers, used only for the totals line; it is filled on load
    /// and after each save, not as the form is edited.
    /// </summary>
    private List<Newspaper> active = [];

    /// <summary>
    /// Pairs each validated property with the CSS selector of its input; each selector matches an
    /// InputId set in BuildFieldItems, so renaming one means renaming the other.
    /// </summary>
    private static readonly (string Field, string Selector)[] ValidatedFields =
    [
        (nameof(Newspaper.Name), "#newspaperNameInput"),
        (nameof(Newspaper.Language), "#newspaperLanguageInput"),
    ];

    /// <summary>Common newspaper languages in India - offered in the dropdown, not restricted to them.</summary>
    private static readonly string[] Languages =
        ["English", "Tamil", "Hindi", "Telugu", "Kannada", "Malayalam", "Marathi", "Bengali", "Gujarati", "Urdu"];

    /// <summary>The hostel choices for the "for hostel" dropdown. A hostel turned off stays visible only while the
    /// row already points at it - so a change can be saved without moving that row to another hostel.</summary>
    private IEnumerable<Hostel> HostelChoices =>
        hostels.Where(h => h.IsActive || h.Id == Entity.HostelId);

    /// <summary>
    /// The base class reads this to decide SwitchedOff: the page counts as off when the settings
    /// have NewspapersEnabled false.
    /// </summary>
    protected override Func<EduSettings, bool> SwitchedOnBy => s => s.NewspapersEnabled;
    /// <summary>
    /// SequenceKey and SerialPrefix are handed to the base class for the Paper No; the box's
    /// placeholder says the number is filled on save when left empty.
    /// </summary>
    protected override string SequenceKey => "EduNewspaper";
    protected override string SerialPrefix => "NP";
    protected override string EntityLabel => "newspaper";
    protected override string DisplayName(Newspaper entity) => entity.Name;

    /// <summary>
    /// Disabled is checked before SwitchedOff, and each returns early, so a disabled page never
    /// shows the switched-off notice. Sequence numbers are fixed literals; Blazor's diff needs each
    /// call site to keep its number, so leave them unchanged when editing.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Disabled)
        {
            builder.OpenComponent<NotFoundContent>(0);
            builder.CloseComponent();
            return;
        }
        if (SwitchedOff)
        {
            builder.OpenComponent<EduSwitchedOff>(1);
            builder.AddComponentParameter(2, "Title", "Newspapers");
            builder.AddComponentParameter(3, "What", "Newspapers");
            builder.CloseComponent();
            return;
        }
        builder.OpenComponent<EntryScreen>(4);
        builder.AddComponentParameter(5, "Title", "Newspapers");
        builder.AddComponentParameter(6, "Page", (IEntryScreen)this);
        builder.AddComponentParameter(7, "ValidatedFields", ValidatedFields);
        builder.AddComponentParameter(8, "Fields", (RenderFragment)BuildFields);
        builder.AddComponentParameter(153, "Columns", (RenderFragment)BuildColumns);
        builder.CloseComponent();
    }

    /// <summary>
    /// Wraps a plain fragment as the context-taking template that ChildContent expects here; the
    /// context value is ignored.
    /// </summary>
    private static RenderFragment<object> Item(RenderFragment content) => _ => content;

    /// <summary>
    /// The form layout comes first and the totals line after it, both inside the EntryScreen's
    /// Fields slot.
    /// </summary>
    private void BuildFields(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxFormLayout>(9);
        builder.AddComponentParameter(10, "CssClass", "w-100 floating-form");
        builder.AddComponentParameter(11, "CaptionPosition", CaptionPosition.Vertical);
        builder.AddComponentParameter(12, "ChildContent", (RenderFragment)BuildFieldItems);
        builder.CloseComponent();

        builder.OpenElement(141, "div");
        builder.AddAttribute(142, "class", "small text-muted mt-2");
        builder.AddAttribute(143, "id", "newspaperTotals");
        builder.AddContent(144, "Taken now: ");
        // With two active papers, English with 2 copies at 300 and Tamil with 1 copy at 150, this
        // reads "Taken now: 2 paper(s), 3 copies a day - English 1, Tamil 1 - 450.00 a month."
        // With none it reads "0 paper(s), 0 copies a day -  - 0.00 a month."
        builder.AddContent(145, active.Count);
        builder.AddContent(146, " paper(s), ");
        builder.AddContent(147, active.Sum(n => n.Copies));
        builder.AddContent(148, " copies a day - ");
        // Language groups count papers, not copies, and come out in the order they first appear in
        // the unordered active list.
        builder.AddContent(149, string.Join(", ", active.GroupBy(n => n.Language).Select(g => $"{g.Key} {g.Count()}")));
        builder.AddContent(150, " - ");
        // N2 formats with the current culture's separators.
        builder.AddContent(151, active.Sum(n => n.MonthlyCost).ToString("N2"));
        builder.AddContent(152, " a month.");
        builder.CloseElement();
    }

    private void BuildFieldItems(RenderTreeBuilder builder)
    {
        // Paper No is bound straight to SerialNumber, and its input id comes from the base class's
        // SerialInputId.
        builder.OpenComponent<DxFormLayoutItem>(13);
        builder.AddComponentParameter(14, "Caption", "Paper No");
        builder.AddComponentParameter(15, "ColSpanMd", 2);
        builder.AddComponentParameter(16, "ChildContent", Item(b =>
        {
            b.OpenComponent<DxTextBox>(17);
            b.AddComponentParameter(18, "InputId", SerialInputId);
            b.AddComponentParameter(19, "NullText", "#auto on save");
            b.AddComponentParameter(20, "Text", Entity.SerialNumber);
            b.AddComponentParameter(21, "TextChanged", EventCallback.Factory.Create<string>(this, v => Entity.SerialNumber = v));
            b.AddComponentParameter(22, "TextExpression", (Expression<Func<string>>)(() => Entity.SerialNumber));
            b.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<DxFormLayoutItem>(24);
        builder.AddComponentParameter(25, "Caption", "Newspaper");
        builder.AddComponentParameter(26, "ColSpanMd", 4);
        builder.AddComponentParameter(27, "ChildContent", Item(b =>
        {
            b.OpenComponent<DxTextBox>(28);
            b.AddComponentParameter(29, "InputId", "newspaperNameInput");
            b.AddComponentParameter(30, "CssClass", "required-field");
            b.AddComponentParameter(31, "NullText", "#e.g. The Daily News");
            b.AddComponentParameter(32, "Text", Entity.Name);
            b.AddComponentParameter(33, "TextChanged", EventCallback.Factory.Create<string>(this, v => Entity.Name = v));
            b.AddComponentParameter(34, "TextExpression", (Expression<Func<string>>)(() => Entity.Name));
            b.CloseComponent();
            // Shows the edit context's messages for Name under the box.
            b.OpenComponent<ValidationMessage<string>>(36);
            b.AddComponentParameter(37, "For", (Expression<Func<string>>)(() => Entity.Name));
            b.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<DxFormLayoutItem>(39);
        builder.AddComponentParameter(40, "Caption", "Language");
        builder.AddComponentParameter(41, "ColSpanMd", 3);
        builder.AddComponentParameter(42, "ChildContent", Item(b =>
        {
            // AllowUserInput lets a language outside Languages be typed and saved; AutoSearch with
            // StartsWith narrows the list as the user types.
            b.OpenComponent<DxComboBox<string, string>>(43);
            b.AddComponentParameter(44, "Data", Languages);
            b.AddComponentParameter(45, "InputId", "newspaperLanguageInput");
            b.AddComponentParameter(46, "AllowUserInput", true);
            b.AddComponentParameter(47, "CssClass", "required-field");
            b.AddComponentParameter(48, "SearchMode", ListSearchMode.AutoSearch);
            b.AddComponentParameter(49, "SearchFilterCondition", ListSearchFilterCondition.StartsWith);
            b.AddComponentParameter(50, "NullText", "#English or a regional language");
            b.AddComponentParameter(51, "Value", Entity.Language);
            b.AddComponentParameter(52, "ValueChanged", EventCallback.Factory.Create<string>(this, v => Entity.Language = v));
            b.AddComponentParameter(53, "ValueExpression", (Expression<Func<string>>)(() => Entity.Language));
            b.CloseComponent();
            b.OpenComponent<ValidationMessage<string>>(55);
            b.AddComponentParameter(56, "For", (Expression<Func<string>>)(() => Entity.Language));
            b.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<DxFormLayoutItem>(58);
        builder.AddComponentParameter(59, "Caption", "Copies a day");
        builder.AddComponentParameter(60, "ColSpanMd", 3);
        builder.AddComponentParameter(61, "ChildContent", Item(b =>
        {
            // Copies are limited to the range 1 to 999, and the spin buttons are hidden, so values
            // are typed.
            b.OpenComponent<DxSpinEdit<int>>(62);
            b.AddComponentParameter(63, "MinValue", 1);
            b.AddComponentParameter(64, "MaxValue", 999);
            b.AddComponentParameter(65, "ShowSpinButtons", false);
            b.AddComponentParameter(66, "InputId", "newspaperCopiesInput");
            b.AddComponentParameter(67, "CssClass", "amount-field");
            b.AddComponentParameter(68, "Value", Entity.Copies);
            b.AddComponentParameter(69, "ValueChanged", EventCallback.Factory.Create<int>(this, v => Entity.Copies = v));
            b.AddComponentParameter(70, "ValueExpression", (Expression<Func<int>>)(() => Entity.Copies));
            b.CloseComponent();
            b.OpenComponent<ValidationMessage<int>>(72);
            b.AddComponentParameter(73, "For", (Expression<Func<int>>)(() => Entity.Copies));
            b.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<DxFormLayoutItem>(75);
        builder.AddComponentParameter(76, "Caption", "Kept at");
        builder.AddComponentParameter(77, "ColSpanMd", 4);
        builder.AddComponentParameter(78, "ChildContent", Item(b =>
        {
            b.OpenComponent<DxTextBox>(79);
            b.AddComponentParameter(80, "InputId", "newspaperPlacedInput");
            b.AddComponentParameter(81, "NullText", "#e.g. near the notice board");
            b.AddComponentParameter(82, "Text", Entity.PlacedAt);
            b.AddComponentParameter(83, "TextChanged", EventCallback.Factory.Create<string>(this, v => Entity.PlacedAt = v));
            b.AddComponentParameter(84, "TextExpression", (Expression<Func<string>>)(() => Entity.PlacedAt));
            b.CloseComponent();
        }));
        builder.CloseComponent();

        // The hostel item is rendered only when hostels are enabled. When it is missing, Agent and
        // Cost each widen by one column, so the rows still add to 12. For example, Kept at 4 +
        // hostel 4 + Agent 4 = 12 becomes 4 + 5 + 3 = 12 once Cost moves up.
        if (Settings.HostelsEnabled)
        {
            builder.OpenComponent<DxFormLayoutItem>(85);
            builder.AddComponentParameter(86, "Caption", "For hostel");
            builder.AddComponentParameter(87, "ColSpanMd", 4);
            builder.AddComponentParameter(88, "ChildContent", Item(b =>
            {
                b.OpenComponent<LookupComboBox<Hostel>>(89);
                // HostelChoices is evaluated on every render, so it follows the current
                // Entity.HostelId.
                b.AddComponentParameter(90, "Data", HostelChoices);
                b.AddComponentParameter(91, "InputId", "newspaperHostelInput");
                b.AddComponentParameter(92, "CssClass", "");
                b.AddComponentParameter(93, "NullText", "#empty = the institution's");
                b.AddComponentParameter(94, "ItemLabel", "hostel");
                b.AddComponentParameter(95, "ValidationEnabled", false);
                b.AddComponentParameter(96, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Auto);
                // The combo is bound to the int HostelIdOrZero rather than HostelId; leaving it
                // empty means the paper is the institution's, as the placeholder says.
                b.AddComponentParameter(97, "Value", Entity.HostelIdOrZero);
                b.AddComponentParameter(98, "ValueChanged", EventCallback.Factory.Create<int>(this, v => Entity.HostelIdOrZero = v));
                b.AddComponentParameter(99, "ValueExpression", (Expression<Func<int>>)(() => Entity.HostelIdOrZero));
                b.CloseComponent();
            }));
            builder.CloseComponent();
        }

        builder.OpenComponent<DxFormLayoutItem>(100);
        builder.AddComponentParameter(101, "Caption", "Agent");
        // Widths 4 and 5 keep the row total at 12 with or without the hostel item.
        builder.AddComponentParameter(102, "ColSpanMd", Settings.HostelsEnabled ? 4 : 5);
        builder.AddComponentParameter(103, "ChildContent", Item(b =>
        {
            b.OpenComponent<DxTextBox>(104);
            b.AddComponentParameter(105, "InputId", "newspaperAgentInput");
            b.AddComponentParameter(106, "NullText", "#news agent - optional");
            b.AddComponentParameter(107, "Text", Entity.Agent);
            b.AddComponentParameter(108, "TextChanged", EventCallback.Factory.Create<string>(this, v => Entity.Agent = v));
            b.AddComponentParameter(109, "TextExpression", (Expression<Func<string>>)(() => Entity.Agent));
            b.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<DxFormLayoutItem>(111);
        builder.AddComponentParameter(112, "Caption", "Cost a month");
        // Widths 2 and 3 keep the row total at 12 with or without the hostel item.
        builder.AddComponentParameter(113, "ColSpanMd", Settings.HostelsEnabled ? 2 : 3);
        builder.AddComponentParameter(114, "ChildContent", Item(b =>
        {
            b.OpenComponent<DxSpinEdit<decimal>>(115);
            // Cost ranges from 0 to 9,999,999 and is shown with two decimals.
            b.AddComponentParameter(116, "MinValue", 0m);
            b.AddComponentParameter(117, "MaxValue", 9999999m);
            b.AddComponentParameter(118, "DisplayFormat", "N2");
            b.AddComponentParameter(119, "ShowSpinButtons", false);
            b.AddComponentParameter(120, "InputId", "newspaperCostInput");
            b.AddComponentParameter(121, "CssClass", "amount-field");
            b.AddComponentParameter(122, "Value", Entity.MonthlyCost);
            b.AddComponentParameter(123, "ValueChanged", EventCallback.Factory.Create<decimal>(this, v => Entity.MonthlyCost = v));
            b.AddComponentParameter(124, "ValueExpression", (Expression<Func<decimal>>)(() => Entity.MonthlyCost));
            b.CloseComponent();
            b.OpenComponent<ValidationMessage<decimal>>(126);
            b.AddComponentParameter(127, "For", (Expression<Func<decimal>>)(() => Entity.MonthlyCost));
            b.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<DxFormLayoutItem>(129);
        builder.AddComponentParameter(130, "ColSpanMd", 2);
        builder.AddComponentParameter(131, "ChildContent", Item(b =>
        {
            // Unchecking Active changes the totals line only after a save, because active is
            // reloaded from the database there.
            b.OpenComponent<DxCheckBox<bool>>(132);
            b.AddComponentParameter(133, "LabelPosition", LabelPosition.Right);
            b.AddComponentParameter(134, "CssClass", "mt-4");
            b.AddComponentParameter(135, "Checked", Entity.IsActive);
            b.AddComponentParameter(136, "CheckedChanged", EventCallback.Factory.Create<bool>(this, v => Entity.IsActive = v));
            b.AddComponentParameter(137, "CheckedExpression", (Expression<Func<bool>>)(() => Entity.IsActive));
            b.AddComponentParameter(138, "ChildContent", (RenderFragment)(label => label.AddContent(139, "Active")));
            b.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// FieldName strings must match Newspaper property paths. "Hostel.Name" has data only because
    /// Query includes Hostel. Language has no Caption, so the grid shows its field name.
    /// </summary>
    private void BuildColumns(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxGridDataColumn>(154);
        builder.AddComponentParameter(155, "VisibleIndex", 0);
        builder.AddComponentParameter(156, "FieldName", "SerialNumber");
        builder.AddComponentParameter(157, "Caption", "Paper No");
        builder.AddComponentParameter(158, "Width", "105px");
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(160);
        builder.AddComponentParameter(161, "VisibleIndex", 1);
        builder.AddComponentParameter(162, "FieldName", "Name");
        builder.AddComponentParameter(163, "Caption", "Newspaper");
        builder.AddComponentParameter(164, "MinWidth", 170);
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(166);
        builder.AddComponentParameter(167, "VisibleIndex", 2);
        builder.AddComponentParameter(168, "FieldName", "Language");
        builder.AddComponentParameter(169, "Width", "110px");
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(171);
        builder.AddComponentParameter(172, "VisibleIndex", 3);
        builder.AddComponentParameter(173, "FieldName", "Copies");
        builder.AddComponentParameter(174, "Width", "80px");
        builder.AddComponentParameter(175, "TextAlignment", GridTextAlignment.Right);
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(177);
        builder.AddComponentParameter(178, "VisibleIndex", 4);
        builder.AddComponentParameter(179, "FieldName", "PlacedAt");
        builder.AddComponentParameter(180, "Caption", "Kept at");
        builder.AddComponentParameter(181, "Width", "170px");
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(183);
        builder.AddComponentParameter(184, "VisibleIndex", 5);
        builder.AddComponentParameter(185, "FieldName", "Hostel.Name");
        builder.AddComponentParameter(186, "Caption", "Hostel");
        builder.AddComponentParameter(187, "Width", "150px");
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(189);
        builder.AddComponentParameter(190, "VisibleIndex", 6);
        builder.AddComponentParameter(191, "FieldName", "Agent");
        builder.AddComponentParameter(192, "Width", "140px");
        builder.CloseComponent();

        builder.OpenComponent<AmountColumn>(194);
        builder.AddComponentParameter(195, "VisibleIndex", 7);
        builder.AddComponentParameter(196, "FieldName", "MonthlyCost");
        builder.AddComponentParameter(197, "Caption", "A month");
        builder.AddComponentParameter(198, "Width", "110px");
        builder.CloseComponent();

        // ActiveColumn and AuditColumns are added here with no parameters.
        builder.OpenComponent<ActiveColumn>(200);
        builder.CloseComponent();

        builder.OpenComponent<AuditColumns>(202);
        builder.CloseComponent();
    }

    /// <summary>
    /// Both lists are read untracked. The active list is independent of the grid's search text, so
    /// the totals always cover every active paper.
    /// </summary>
    protected override async Task OnLoadedAsync(EducationDbContext context)
    {
        hostels = await context.Hostels.AsNoTracking().OrderBy(h => h.Code).ToListAsync();
        active = await context.Newspapers.AsNoTracking().Where(n => n.IsActive).ToListAsync();
    }

    /// <summary>
    /// Uses its own short-lived context from DbFactory, disposed by await using. It reloads after
    /// every save, whether wasEditing is true or false.
    /// </summary>
    protected override async Task AfterSavedAsync(Newspaper entity, bool wasEditing)
    {
        // a paper added or copied should appear in the totals right away
        await using var context = await DbFactory.CreateDbContextAsync();
        active = await context.Newspapers.AsNoTracking().Where(n => n.IsActive).ToListAsync();
    }

    /// <summary>
    /// Only normalises and returns true in every case. A null name becomes "", "  Hindi " becomes
    /// "Hindi", and a whitespace-only language becomes "".
    /// </summary>
    protected override Task<bool> ValidateBeforeSaveAsync()
    {
        // Trims the name and turns a null name into "".
        Entity.Name = Entity.Name?.Trim() ?? string.Empty;
        // Trims the language; a null or whitespace-only language becomes "".
        Entity.Language = string.IsNullOrWhiteSpace(Entity.Language) ? string.Empty : Entity.Language.Trim();
        return Task.FromResult(true);
    }

    protected override void PrepareForSave(Newspaper entity)
    {
        // The base preparation runs first, then the local clean-up overwrites PlacedAt, Agent and
        // Hostel.
        base.PrepareForSave(entity);
        // keep an empty Kept at and Agent as NULL rather than ""
        entity.PlacedAt = string.IsNullOrWhiteSpace(entity.PlacedAt) ? null : entity.PlacedAt.Trim();
        // An Agent of "   " is stored as null, and " Ravi Stores " as "Ravi Stores".
        entity.Agent = string.IsNullOrWhiteSpace(entity.Agent) ? null : entity.Agent.Trim();
        // `entity.Hostel` may still hold the hostel loaded with the paper, while the change is saved via HostelId
        // alone. Clearing it makes EF sync the navigation to whichever hostel HostelId points at, which is what
        // the edit means.
        entity.Hostel = null;
    }

    protected override IQueryable<Newspaper> ApplySearch(IQueryable<Newspaper> query, string text)
    {
        // LikePattern comes from the base class. A row with a null Agent or PlacedAt fails only
        // that term and can still match through the others.
        var pattern = LikePattern(text);
        return query.Where(n =>
            EF.Functions.Like(n.SerialNumber, pattern) ||
            EF.Functions.Like(n.Name, pattern) ||
            EF.Functions.Like(n.Language, pattern) ||
            EF.Functions.Like(n.Agent, pattern) ||
            EF.Functions.Like(n.PlacedAt, pattern));
    }

    /// <summary>
    /// Include(Hostel) feeds the grid's Hostel.Name column and the export's Hostel column. Rows are
    /// ordered by language, then name.
    /// </summary>
    protected override IQueryable<Newspaper> Query(EducationDbContext context) =>
        context.Newspapers
            .Include(n => n.Hostel)
            .OrderBy(n => n.Language).ThenBy(n => n.Name);

    /// <summary>
    /// Copies the scalar fields and HostelId but not the Hostel navigation, so the copy's Hostel is
    /// null until it is loaded again.
    /// </summary>
    protected override Newspaper Clone(Newspaper s) => new()
    {
        Id = s.Id,
        SerialNumber = s.SerialNumber,
        Name = s.Name,
        Language = s.Language,
        HostelId = s.HostelId,
        Copies = s.Copies,
        Agent = s.Agent,
        MonthlyCost = s.MonthlyCost,
        PlacedAt = s.PlacedAt,
        IsActive = s.IsActive,
        CreatedUtc = s.CreatedUtc,
        CreatedBy = s.CreatedBy,
        UpdatedUtc = s.UpdatedUtc,
        UpdatedBy = s.UpdatedBy,
    };

    /// <summary>
    /// Joins only the editable fields, so Id, SerialNumber and the audit fields never change the
    /// result. A null HostelId or Agent joins as an empty part, as in
    /// "Daily|English||2||300.00|Lobby|True". Number formatting follows the current culture.
    /// </summary>
    protected override string Fingerprint(Newspaper e) => string.Join("|",
        e.Name, e.Language, e.HostelId, e.Copies,
        e.Agent, e.MonthlyCost, e.PlacedAt, e.IsActive);

    /// <summary>Fixed physical column order for an exported or printed newspaper register.</summary>
    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Paper No", e => e.SerialNumber),
        Col("Newspaper", e => e.Name),
        Col("Language", e => e.Language),
        Col("Copies", e => e.Copies),
        Col("Kept at", e => e.PlacedAt),
        Col("Hostel", e => e.Hostel?.Name),
        Col("Agent", e => e.Agent),
        Col("A month", e => e.MonthlyCost),
        Col("Active", e => e.IsActive),
    ];

    /// <summary>
    /// Applied to the page class, it sets the page's render mode to
    /// RenderModes.InteractiveNoPrerender.
    /// </summary>
    private sealed class InteractiveNoPrerenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
    }
}
