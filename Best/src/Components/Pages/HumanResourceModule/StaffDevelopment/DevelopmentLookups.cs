/*
 * Runs the development lookups screen, where users list, edit, search, import and export lookups
 * that each hold a Kind, Code, Name and active flag. It gives the shared entry screen a form, grid
 * columns and a map from entity members to inputs; the overrides below are hooks of the inherited
 * entry page. Before a save, the code and name are trimmed and the code is upper-cased, then a
 * database query rejects a code already used by another row of the same kind. Import reads all
 * existing lookups once, matches each file row by kind and code to update or add, and saves
 * everything in one call at the end.
 */
using DevExpress.Blazor;
using HumanResource.Data;
using HumanResource.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Best.Controls;
using Best.Core.Components.Entry;
using Best.Core.Entry;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.EntityFrameworkCore;

namespace Best.Components.Pages.HumanResourceModule.StaffDevelopment;

/// <summary>Lookups - the small coded lists, each code unique within its list.</summary>
[Authorize(Policy = "PageAccess")]
[Route("/human-resource/development-lookups")]
[DevelopmentLookups.NoPrerenderRenderMode]
public class DevelopmentLookups : DevelopmentEntryPage<DevelopmentLookup>
{
    /// <summary>The inputs the screen validates.</summary>
    private static readonly (string EntityMember, string Field)[] ValidatedFields =
    {
        (nameof(DevelopmentLookup.Kind), "#lookupKindInput"),
        (nameof(DevelopmentLookup.Code), "#lookupCodeInput"),
        (nameof(DevelopmentLookup.Name), "#lookupNameInput")
    };

    /// <summary>
    /// Applied to this page so it runs interactively without prerendering; it only overrides Mode
    /// with the shared InteractiveNoPrerender mode.
    /// </summary>
    private sealed class NoPrerenderRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => Best.Core.Components.RenderModes.InteractiveNoPrerender;
    }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // When Disabled, only the not-found content renders, and the early return means no form,
        // grid or entry screen exists at all.
        if (Disabled)
        {
            __builder.OpenComponent<Core.Components.Pages.NotFoundContent>(0);
            __builder.CloseComponent();
            return;
        }
        // The number given to each Open/Add call is a render-tree sequence number that identifies
        // that frame when the renderer diffs, so each must stay unique and fixed in source order.
        __builder.OpenComponent<Best.Core.Components.Entry.EntryScreen>(1);
        __builder.AddComponentParameter(2, "Title", "Lookups");
        // Passing this page as IEntryScreen lets the entry screen call back into it, and
        // ValidatedFields tells it which input belongs to each validated member.
        __builder.AddComponentParameter(3, "Page", (Best.Core.Entry.IEntryScreen)this);
        __builder.AddComponentParameter(4, "ValidatedFields", ValidatedFields);
        __builder.AddAttribute(5, "Fields", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
        {
            __builder2.OpenComponent<DevExpress.Blazor.DxFormLayout>(6);
            __builder2.AddComponentParameter(7, "CssClass", "w-100 floating-form");
            __builder2.AddComponentParameter(8, "CaptionPosition", DevExpress.Blazor.CaptionPosition.Vertical);
            __builder2.AddAttribute(9, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) =>
            {
                __builder3.OpenComponent<DevExpress.Blazor.DxFormLayoutItem>(10);
                __builder3.AddComponentParameter(11, "Caption", "DevelopmentLookup No");
                __builder3.AddComponentParameter(12, "ColSpanMd", 3);
                __builder3.AddAttribute(13, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment<object>)(context => (__builder4) => {
                    __builder4.OpenComponent<DevExpress.Blazor.DxTextBox>(14);
                    // Bound two-way to SerialNumber like the other boxes, but its id comes from
                    // the inherited SerialInputId, and it has no ValidationMessage because
                    // SerialNumber is not in ValidatedFields.
                    __builder4.AddComponentParameter(15, "InputId", SerialInputId);
                    __builder4.AddComponentParameter(16, "NullText", "#auto on save - or type one + Enter to open it");
                    __builder4.AddComponentParameter(17, "Text", Entity.SerialNumber);
                    __builder4.AddComponentParameter(18, "TextChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => Entity.SerialNumber = __value, Entity.SerialNumber));
                    __builder4.AddComponentParameter(19, "TextExpression", (System.Linq.Expressions.Expression<Func<string>>)(() => Entity.SerialNumber));
                    __builder4.CloseComponent();
                }));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(20, "\r\n            ");
                __builder3.OpenComponent<DevExpress.Blazor.DxFormLayoutItem>(21);
                __builder3.AddComponentParameter(22, "Caption", "List");
                __builder3.AddComponentParameter(23, "ColSpanMd", 3);
                __builder3.AddAttribute(24, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment<object>)(context => (__builder4) => {
                    __builder4.OpenComponent<Best.Controls.EnumComboBox<DevelopmentLookupKind>>(25);
                    // This id, like lookupCodeInput and lookupNameInput below, has to equal its
                    // ValidatedFields selector without the # for the pairing to line up.
                    __builder4.AddComponentParameter(26, "InputId", "lookupKindInput");
                    __builder4.AddComponentParameter(27, "CssClass", "required-field");
                    __builder4.AddComponentParameter(28, "NullText", "#which list");
                    __builder4.AddComponentParameter(29, "Value", this.Entity.Kind);
                    __builder4.AddComponentParameter(30, "ValueChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => this.Entity.Kind = __value, this.Entity.Kind));
                    // The expression ties the combo box to Entity.Kind in the edit context, and
                    // the ValidationMessage below uses the same expression to show that member's
                    // messages.
                    __builder4.AddComponentParameter(31, "ValueExpression", (System.Linq.Expressions.Expression<Func<DevelopmentLookupKind>>)(() => Entity.Kind));
                    __builder4.CloseComponent();
                    __builder4.AddMarkupContent(32, "\r\n                ");
                    __builder4.OpenComponent<ValidationMessage<DevelopmentLookupKind>>(33);
                    __builder4.AddComponentParameter(34, "For", (System.Linq.Expressions.Expression<Func<DevelopmentLookupKind>>)(() => Entity.Kind));
                    __builder4.CloseComponent();
                }));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(35, "\r\n            ");
                __builder3.OpenComponent<DevExpress.Blazor.DxFormLayoutItem>(36);
                __builder3.AddComponentParameter(37, "Caption", "Code");
                __builder3.AddComponentParameter(38, "ColSpanMd", 2);
                __builder3.AddAttribute(39, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment<object>)(context => (__builder4) => {
                    __builder4.OpenComponent<DevExpress.Blazor.DxTextBox>(40);
                    __builder4.AddComponentParameter(41, "InputId", "lookupCodeInput");
                    __builder4.AddComponentParameter(42, "CssClass", "required-field");
                    __builder4.AddComponentParameter(43, "NullText", "#e.g. FIN");
                    __builder4.AddComponentParameter(44, "Text", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(this.Entity.Code));
                    __builder4.AddComponentParameter(45, "TextChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => this.Entity.Code = __value, this.Entity.Code));
                    __builder4.AddComponentParameter(46, "TextExpression", (System.Linq.Expressions.Expression<Func<string>>)(() => Entity.Code));
                    __builder4.CloseComponent();
                    __builder4.AddMarkupContent(47, "\r\n                ");
                    __builder4.OpenComponent<ValidationMessage<string>>(48);
                    __builder4.AddComponentParameter(49, "For", (System.Linq.Expressions.Expression<Func<string>>)(() => Entity.Code));
                    __builder4.CloseComponent();
                }));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(50, "\r\n            ");
                __builder3.OpenComponent<DevExpress.Blazor.DxFormLayoutItem>(51);
                __builder3.AddComponentParameter(52, "Caption", "Name");
                __builder3.AddComponentParameter(53, "ColSpanMd", 4);
                __builder3.AddAttribute(54, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment<object>)(context => (__builder4) => {
                    __builder4.OpenComponent<DevExpress.Blazor.DxTextBox>(55);
                    __builder4.AddComponentParameter(56, "InputId", "lookupNameInput");
                    __builder4.AddComponentParameter(57, "CssClass", "required-field");
                    __builder4.AddComponentParameter(58, "NullText", "#e.g. Finance");
                    __builder4.AddComponentParameter(59, "Text", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(this.Entity.Name));
                    __builder4.AddComponentParameter(60, "TextChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => this.Entity.Name = __value, this.Entity.Name));
                    __builder4.AddComponentParameter(61, "TextExpression", (System.Linq.Expressions.Expression<Func<string>>)(() => Entity.Name));
                    __builder4.CloseComponent();
                    __builder4.AddMarkupContent(62, "\r\n                ");
                    __builder4.OpenComponent<ValidationMessage<string>>(63);
                    __builder4.AddComponentParameter(64, "For", (System.Linq.Expressions.Expression<Func<string>>)(() => Entity.Name));
                    __builder4.CloseComponent();
                }));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(65, "\r\n            ");
                __builder3.OpenComponent<DevExpress.Blazor.DxFormLayoutItem>(66);
                __builder3.AddComponentParameter(67, "ColSpanMd", 12);
                __builder3.AddAttribute(68, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment<object>)(context => (__builder4) => {
                    __builder4.OpenComponent<DevExpress.Blazor.DxCheckBox<bool>>(69);
                    __builder4.AddComponentParameter(70, "LabelPosition", DevExpress.Blazor.LabelPosition.Right);
                    __builder4.AddComponentParameter(71, "Checked", Entity.IsActive);
                    // The checkbox writes straight into Entity.IsActive; there is no message under
                    // it since IsActive is not validated.
                    __builder4.AddComponentParameter(72, "CheckedChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Boolean>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => Entity.IsActive = __value, Entity.IsActive)));
                    __builder4.AddComponentParameter(73, "CheckedExpression", (System.Linq.Expressions.Expression<Func<bool>>)(() => Entity.IsActive));
                    __builder4.AddAttribute(74, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                        __builder5.AddContent(75, "Active");
                    }));
                    __builder4.CloseComponent();
                }));
                __builder3.CloseComponent();
            }));
            __builder2.CloseComponent();
        }));
        __builder.AddAttribute(76, "Columns", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
        {
            // VisibleIndex 0 to 4 fixes the column order, and each FieldName string has to match a
            // DevelopmentLookup property name because the grid binds columns by that name.
            __builder2.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(77);
            __builder2.AddComponentParameter(78, "VisibleIndex", 0);
            __builder2.AddComponentParameter(79, "FieldName", "SerialNumber");
            __builder2.AddComponentParameter(80, "Caption", "DevelopmentLookup No");
            __builder2.AddComponentParameter(81, "Width", "110px");
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(82, "\r\n        ");
            __builder2.OpenComponent<Best.Controls.EnumColumn<DevelopmentLookupKind>>(83);
            __builder2.AddComponentParameter(84, "VisibleIndex", 1);
            __builder2.AddComponentParameter(85, "FieldName", "Kind");
            __builder2.AddComponentParameter(86, "Caption", "List");
            __builder2.AddComponentParameter(87, "Width", "150px");
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(88, "\r\n        ");
            __builder2.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(89);
            __builder2.AddComponentParameter(90, "VisibleIndex", 2);
            __builder2.AddComponentParameter(91, "FieldName", "Code");
            __builder2.AddComponentParameter(92, "Width", "100px");
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(93, "\r\n        ");
            __builder2.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(94);
            __builder2.AddComponentParameter(95, "VisibleIndex", 3);
            __builder2.AddComponentParameter(96, "FieldName", "Name");
            __builder2.AddComponentParameter(97, "MinWidth", 180);
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(98, "\r\n        ");
            __builder2.OpenComponent<Best.Controls.ActiveColumn>(99);
            __builder2.AddComponentParameter(100, "VisibleIndex", 4);
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(101, "\r\n        ");
            // The shared audit columns get no VisibleIndex here, unlike the five columns before
            // them.
            __builder2.OpenComponent<Best.Controls.AuditColumns>(102);
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
    }

    /// <summary>
    /// Per-entity settings read by the inherited page; DisplayName below supplies Name as a
    /// record's display text.
    /// </summary>
    protected override string SequenceKey => "DevLookup";
    protected override string SerialPrefix => "DL";
    protected override string EntityLabel => "lookup";

    protected override string DisplayName(DevelopmentLookup entity) => entity.Name;

    /// <summary>A lookup's code is unique within its list, so two lists may both have a
    /// "PER" - but not two "PER"s in the same list.</summary>
    protected override async Task<bool> ValidateBeforeSaveAsync()
    {
        // Normalizing before the query lets the duplicate test compare the form that will be
        // stored: " fin " becomes "FIN", and a null code or name becomes an empty string.
        Entity.Code = Entity.Code?.Trim().ToUpperInvariant() ?? string.Empty;
        Entity.Name = Entity.Name?.Trim() ?? string.Empty;

        await using var context = await DbFactory.CreateDbContextAsync();
        // The Id test excludes the record being edited, so resaving an unchanged lookup does not
        // clash with itself; a "PER" in another list never matches because Kind must also be
        // equal.
        var duplicate = await context.DevelopmentLookups.AnyAsync(l =>
            l.Kind == Entity.Kind && l.Code == Entity.Code && l.Id != Entity.Id);
        if (duplicate)
        {
            // The message names the list by its display label, and the false result is how this
            // hook rejects the save.
            ShowError($"The code {Entity.Code} is already used in the " +
                      $"{EnumOption<DevelopmentLookupKind>.Label(Entity.Kind)} list.");
            return false;
        }
        return true;
    }

    protected override IQueryable<DevelopmentLookup> ApplySearch(IQueryable<DevelopmentLookup> query, string text)
    {
        // LikePattern turns the typed text into the pattern used by the three Like tests below.
        var pattern = LikePattern(text);
        // Kinds are matched in memory on their display labels, ignoring case, and only the
        // resulting list reaches the query, where Contains tests the row's Kind against it; an
        // empty text would match every label, since every string contains the empty string.
        var kinds = Enum.GetValues<DevelopmentLookupKind>()
                        .Where(k => EnumOption<DevelopmentLookupKind>.Label(k)
                                        .Contains(text, StringComparison.OrdinalIgnoreCase))
                        .ToList();
        // A row is kept if any one of the four tests matches, so typing a list's label finds all
        // of that list's lookups even when no code or name contains it.
        return query.Where(l => EF.Functions.Like(l.SerialNumber, pattern)
                             || EF.Functions.Like(l.Code, pattern)
                             || EF.Functions.Like(l.Name, pattern)
                             || kinds.Contains(l.Kind));
    }

    /// <summary>
    /// Newest records come first, and Id breaks ties between rows created at the same instant so
    /// the order stays stable.
    /// </summary>
    protected override IQueryable<DevelopmentLookup> Query(HumanResourceDbContext context) =>
        context.DevelopmentLookups.OrderByDescending(l => l.CreatedUtc).ThenByDescending(l => l.Id);

    /// <summary>
    /// Every property listed is copied into a new instance, including Id and the audit fields, so
    /// later edits to the copy leave the source untouched.
    /// </summary>
    protected override DevelopmentLookup Clone(DevelopmentLookup source) => new()
    {
        Id = source.Id,
        SerialNumber = source.SerialNumber,
        CreatedUtc = source.CreatedUtc,
        CreatedBy = source.CreatedBy,
        UpdatedUtc = source.UpdatedUtc,
        UpdatedBy = source.UpdatedBy,
        Kind = source.Kind,
        Code = source.Code,
        Name = source.Name,
        IsActive = source.IsActive
    };

    /// <summary>
    /// Only Kind, Code, Name and IsActive go into the string, so two records differing only in
    /// serial or audit fields give the same value; for example Code "FIN", Name "Finance", active
    /// true gives "&lt;Kind&gt;|FIN|Finance|True".
    /// </summary>
    protected override string Fingerprint(DevelopmentLookup e) =>
        string.Join("|", e.Kind, e.Code, e.Name, e.IsActive);

    public override bool SupportsImport => true;

    /// <summary>One row a line - List, Code, Name, and Active if the file has one. A Code
    /// the row's list already has updates that lookup; any other is added as a new one.</summary>
    protected override async Task<ImportOutcome> ImportRowsAsync(HumanResourceDbContext context, CsvTable table)
    {
        // Each Has call lists alternative header names, so either "list" or "kind" satisfies the
        // first check; failing any check throws before any row is read, so the whole file is
        // rejected.
        if (!table.Has("list", "kind") || !table.Has("code") || !table.Has("name"))
        {
            throw new InvalidOperationException("The file must have List, Code and Name columns.");
        }
        var outcome = new ImportOutcome();
        // All existing lookups are loaded once through the import context, so matching happens in
        // memory and changes to found rows are picked up by the single save at the end.
        var existing = await context.DevelopmentLookups.ToListAsync();
        foreach (var (line, cells) in table.Rows)
        {
            // Spaces are removed so a multi-word list name typed with spaces can still parse.
            // IsDefined is needed because TryParse also accepts numeric text such as "99", which
            // would otherwise yield a kind outside the list; a missing cell fails TryParse and is
            // skipped too.
            if (!Enum.TryParse<DevelopmentLookupKind>(
                    table.Get(cells, "list", "kind")?.Replace(" ", string.Empty), ignoreCase: true, out var kind)
                || !Enum.IsDefined(kind))
            {
                outcome.Skip(line, $"the List \"{table.Get(cells, "list", "kind")}\" is not one of the lists.");
                continue;
            }
            // Uses the same trim and upper-casing as ValidateBeforeSaveAsync, so " fin " in the
            // file matches a stored "FIN".
            var code = table.Get(cells, "code")?.Trim().ToUpperInvariant();
            var name = table.Get(cells, "name")?.Trim();
            if (string.IsNullOrEmpty(code) || string.IsNullOrEmpty(name))
            {
                outcome.Skip(line, "the Code or Name is blank.");
                continue;
            }
            // Matching needs both kind and code, so "FIN" in one list never updates a "FIN" in
            // another.
            var found = existing.FirstOrDefault(l => l.Kind == kind && l.Code == code);
            // A new row gets its Kind, Code and CreatedBy here; a found row keeps its audit fields
            // and only has Name and perhaps IsActive overwritten.
            var row = found ??
                      new DevelopmentLookup { Kind = kind, Code = code, CreatedBy = SignedInUser };
            row.Name = name;
            // IsActive changes only when the cell parses to a boolean; a blank or unreadable cell,
            // or no Active column at all, leaves the current value.
            if (CsvValues.ParseBool(table.Get(cells, "active", "isactive")) is { } active)
            {
                row.IsActive = active;
            }

            if (found == null)
            {
                // The serial cell may come from any of three header names. Only when the add
                // succeeds is the row put into existing, so a later line with the same kind and
                // code updates this row instead of adding a second one: two "FIN" lines add once,
                // then rename.
                if (await AddImportedRowAsync(context, outcome, line, row,
                        table.Get(cells, "developmentlookupno", "serialno", "serial")))
                {
                    existing.Add(row);
                }
            }
            else
            {
                // Only updated rows are stamped here; new rows keep whatever UpdatedUtc they start
                // with.
                row.UpdatedUtc = DateTime.UtcNow;
                ImportRowUpdated(outcome, row);
            }
        }

        // One save covers every add and update; lines skipped above were already recorded in the
        // outcome with their reason.
        await SaveImportAsync(context);
        return outcome;
    }

    /// <summary>
    /// The List column is exported as the kind's display label, while import parses the enum member
    /// name after removing spaces.
    /// </summary>
    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("DevelopmentLookup No", e => e.SerialNumber),
        Col("List", e => EnumOption<DevelopmentLookupKind>.Label(e.Kind)),
        Col("Code", e => e.Code),
        Col("Name", e => e.Name),
        Col("Active", e => e.IsActive),
        Col("Created", e => e.CreatedLocal),
        Col("Updated", e => e.UpdatedLocal)
    ];
}
