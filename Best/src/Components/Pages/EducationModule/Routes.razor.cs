/*
 * Maintains transport routes on a Blazor page built in code rather than markup. BuildRenderTree
 * passes an EntryScreen component the page itself, the list of required inputs and two render
 * fragments: BuildFields, with editors bound to Entity, and BuildColumns, with grid columns. The
 * overrides give the base class this page's sequence key, serial prefix, search filter, query
 * order, copying, change fingerprint and export columns. Before a save, ValidateBeforeSaveAsync
 * normalizes the code and name and rejects a code that another route already uses.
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

/// <summary>
/// Transport routes.
/// </summary>
[Authorize(Policy = "PageAccess")]
[Route("/education/routes")]
[Routes.NoPrerenderRenderMode]
public class Routes : EduEntryPage<TransportRoute>
{
    // Required fields that the entry screen checks before a save.
    private static readonly (string Label, string Selector)[] ValidatedFields =
    [
        ("Code", "#routeCodeInput"),
        ("Name", "#routeNameInput"),
    ];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // When Disabled is set, only NotFoundContent is rendered. The return keeps the entry
        // screen from being added as a second root component.
        if (Disabled)
        {
            builder.OpenComponent<NotFoundContent>(0);
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<EntryScreen>(1);
        builder.AddComponentParameter(2, "Title", "Routes");
        builder.AddComponentParameter(3, "Page", (IEntryScreen)this);
        // The selectors here must match the InputId values given to the code and name text boxes
        // in BuildFields, "#routeCodeInput" for "routeCodeInput". Renaming one without the other
        // breaks the match.
        builder.AddComponentParameter(4, "ValidatedFields", ValidatedFields);
        builder.AddComponentParameter(5, "Fields", (RenderFragment)BuildFields);
        builder.AddComponentParameter(6, "Columns", (RenderFragment)BuildColumns);
        builder.CloseComponent();
    }

    private void BuildFields(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxFormLayout>(0);
        builder.AddComponentParameter(1, "CssClass", "w-100 floating-form");
        builder.AddComponentParameter(2, "CaptionPosition", CaptionPosition.Vertical);
        // Each AddItem call opens its own region, so its inner sequence numbers can restart at 0.
        // The region numbers 0 to 7 must stay unique and fixed so the renderer can match items
        // between renders.
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(items =>
        {
            AddItem(items, 0, "Route No", 3,
                TextBox(SerialInputId, "#auto on save - or type one + Enter to open it",
                    Entity.SerialNumber, v => Entity.SerialNumber = v, () => Entity.SerialNumber));
            AddItem(items, 1, "Code", 3,
                TextBox("routeCodeInput", "#e.g. R1, NORTH",
                    Entity.Code, v => Entity.Code = v, () => Entity.Code, required: true));
            AddItem(items, 2, "Name", 6,
                TextBox("routeNameInput", "#e.g. North side route",
                    Entity.Name, v => Entity.Name = v, () => Entity.Name, required: true));
            AddItem(items, 3, "Start point", 4,
                TextBox("routeStartInput", "#where it starts - optional",
                    Entity.StartPoint, v => Entity.StartPoint = v, () => Entity.StartPoint));
            AddItem(items, 4, "End point", 4,
                TextBox("routeEndInput", "#where it ends - optional",
                    Entity.EndPoint, v => Entity.EndPoint = v, () => Entity.EndPoint));
            // The distance is capped at 999999 and shown with "0.##", so 12.5 shows as "12.5" and
            // 12 as "12". The fee below uses "N2", which adds group separators and two decimals.
            AddItem(items, 5, "Distance (km)", 2,
                AmountEdit("routeDistanceInput", 999999m, "0.##",
                    Entity.DistanceKm, v => Entity.DistanceKm = v, () => Entity.DistanceKm));
            AddItem(items, 6, "Monthly fee", 2,
                AmountEdit("routeFeeInput", 9999999999999m, "N2",
                    Entity.MonthlyFee, v => Entity.MonthlyFee = v, () => Entity.MonthlyFee));
            // A null caption means no Caption parameter is sent, because the checkbox carries its
            // own "Active" label.
            AddItem(items, 7, null, 6, ActiveCheckBox());
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The ChildContent is a RenderFragment&lt;object&gt; that ignores its argument and always
    /// returns the same content. Caption is only set when one is given, so the layout item
    /// otherwise keeps its default.
    /// </summary>
    private static void AddItem(RenderTreeBuilder builder, int region, string? caption, int colSpan, RenderFragment content)
    {
        builder.OpenRegion(region);
        builder.OpenComponent<DxFormLayoutItem>(0);
        if (caption != null)
        {
            builder.AddComponentParameter(1, "Caption", caption);
        }
        builder.AddComponentParameter(2, "ColSpanMd", colSpan);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment<object>)(_ => content));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// The fragment captures value when TextBox is called. BuildFields runs again on every render,
    /// so each render reads the current Entity value. TextChanged writes edits back through
    /// setValue. Because the callback is created with this as receiver, the page re-renders after
    /// each change.
    /// </summary>
    private RenderFragment TextBox(string inputId, string nullText, string value, Action<string> setValue,
        Expression<Func<string>> valueExpression, bool required = false) => builder =>
    {
        builder.OpenComponent<DxTextBox>(0);
        builder.AddComponentParameter(1, "InputId", inputId);
        // Sequence number 2 is skipped when the field is not required. That is fine, because each
        // call site keeps its own fixed numbers.
        if (required)
        {
            builder.AddComponentParameter(2, "CssClass", "required-field");
        }
        builder.AddComponentParameter(3, "NullText", nullText);
        builder.AddComponentParameter(4, "Text", value);
        builder.AddComponentParameter(5, "TextChanged", EventCallback.Factory.Create<string>(this, setValue));
        builder.AddComponentParameter(6, "TextExpression", valueExpression);
        builder.CloseComponent();

        // Required fields also get a ValidationMessage bound to the same expression as
        // TextExpression. It shows messages recorded for that exact field, so both must point at
        // the same property.
        if (required)
        {
            builder.OpenComponent<ValidationMessage<string>>(7);
            builder.AddComponentParameter(8, "For", valueExpression);
            builder.CloseComponent();
        }
    };

    /// <summary>
    /// MinValue 0 keeps negative amounts out, and the spin buttons are hidden. The caller chooses
    /// the upper bound and display format.
    /// </summary>
    private RenderFragment AmountEdit(string inputId, decimal maxValue, string displayFormat, decimal value,
        Action<decimal> setValue, Expression<Func<decimal>> valueExpression) => builder =>
    {
        builder.OpenComponent<DxSpinEdit<decimal>>(0);
        builder.AddComponentParameter(1, "MinValue", 0m);
        builder.AddComponentParameter(2, "MaxValue", maxValue);
        builder.AddComponentParameter(3, "DisplayFormat", displayFormat);
        builder.AddComponentParameter(4, "ShowSpinButtons", false);
        builder.AddComponentParameter(5, "InputId", inputId);
        builder.AddComponentParameter(6, "CssClass", "amount-field");
        builder.AddComponentParameter(7, "Value", value);
        builder.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<decimal>(this, setValue));
        builder.AddComponentParameter(9, "ValueExpression", valueExpression);
        builder.CloseComponent();
    };

    private RenderFragment ActiveCheckBox() => builder =>
    {
        builder.OpenComponent<DxCheckBox<bool>>(0);
        builder.AddComponentParameter(1, "LabelPosition", LabelPosition.Left);
        builder.AddComponentParameter(2, "Checked", Entity.IsActive);
        builder.AddComponentParameter(3, "CheckedChanged", EventCallback.Factory.Create<bool>(this, v => Entity.IsActive = v));
        builder.AddComponentParameter(4, "CheckedExpression", (Expression<Func<bool>>)(() => Entity.IsActive));
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(label => label.AddContent(0, "Active")));
        builder.CloseComponent();
    };

    /// <summary>
    /// Regions 0 to 5 hold the plain data columns. The remaining components use sequence numbers 6
    /// to 12, so no number repeats in this builder. MonthlyFee gets VisibleIndex 6, which continues
    /// the order after Distance.
    /// </summary>
    private static void BuildColumns(RenderTreeBuilder builder)
    {
        AddColumn(builder, 0, 0, "SerialNumber", caption: "Route No", width: "110px");
        AddColumn(builder, 1, 1, "Code", width: "110px");
        AddColumn(builder, 2, 2, "Name", minWidth: 180);
        AddColumn(builder, 3, 3, "StartPoint", caption: "Start point", width: "160px");
        AddColumn(builder, 4, 4, "EndPoint", caption: "End point", width: "160px");
        AddColumn(builder, 5, 5, "DistanceKm", caption: "Distance (km)", width: "120px",
            displayFormat: "0.##", alignment: GridTextAlignment.Right);

        builder.OpenComponent<AmountColumn>(6);
        builder.AddComponentParameter(7, "VisibleIndex", 6);
        builder.AddComponentParameter(8, "FieldName", "MonthlyFee");
        builder.AddComponentParameter(9, "Caption", "Monthly fee");
        builder.AddComponentParameter(10, "Width", "130px");
        builder.CloseComponent();

        builder.OpenComponent<ActiveColumn>(11);
        builder.CloseComponent();

        builder.OpenComponent<AuditColumns>(12);
        builder.CloseComponent();
    }

    /// <summary>
    /// Each optional argument is sent only when given, so columns that omit it keep the grid's
    /// default caption, width, format or alignment.
    /// </summary>
    private static void AddColumn(RenderTreeBuilder builder, int region, int visibleIndex, string fieldName,
        string? caption = null, string? width = null, int? minWidth = null, string? displayFormat = null,
        GridTextAlignment? alignment = null)
    {
        builder.OpenRegion(region);
        builder.OpenComponent<DxGridDataColumn>(0);
        builder.AddComponentParameter(1, "VisibleIndex", visibleIndex);
        builder.AddComponentParameter(2, "FieldName", fieldName);
        if (caption != null)
        {
            builder.AddComponentParameter(3, "Caption", caption);
        }
        if (width != null)
        {
            builder.AddComponentParameter(4, "Width", width);
        }
        if (minWidth != null)
        {
            builder.AddComponentParameter(5, "MinWidth", minWidth.Value);
        }
        if (displayFormat != null)
        {
            builder.AddComponentParameter(6, "DisplayFormat", displayFormat);
        }
        if (alignment != null)
        {
            builder.AddComponentParameter(7, "TextAlignment", alignment.Value);
        }
        builder.CloseComponent();
        builder.CloseRegion();
    }

    protected override string SequenceKey => "EduRoute";
    protected override string SerialPrefix => "RT";
    protected override string EntityLabel => "route";

    protected override string DisplayName(TransportRoute entity) => entity.Name;

    /// <summary>
    /// The code is trimmed and upper-cased before the lookup, so " r1 " becomes "R1" and is checked
    /// against an existing "R1". A null code or name becomes empty. Entity is changed in place even
    /// when the method returns false.
    /// </summary>
    protected override async Task<bool> ValidateBeforeSaveAsync()
    {
        Entity.Code = Entity.Code?.Trim().ToUpperInvariant() ?? string.Empty;
        Entity.Name = Entity.Name?.Trim() ?? string.Empty;

        // The context is created per call and disposed by await using once the check ends.
        await using EducationDbContext context = await DbFactory.CreateDbContextAsync();
        // An empty code skips the query. The r.Id != Entity.Id term excludes the route being
        // edited, so re-saving an existing route with its own code passes.
        if (Entity.Code.Length > 0 && await context.Routes.AnyAsync(r => r.Code == Entity.Code && r.Id != Entity.Id))
        {
            ShowError($"The code {Entity.Code} is already used by another route.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// One LIKE pattern is built from the search text and tested against the five text columns,
    /// joined by OR. Distance and fee are not searched.
    /// </summary>
    protected override IQueryable<TransportRoute> ApplySearch(IQueryable<TransportRoute> query, string text)
    {
        string pattern = LikePattern(text);
        return query.Where(r =>
            EF.Functions.Like(r.SerialNumber, pattern) ||
            EF.Functions.Like(r.Code, pattern) ||
            EF.Functions.Like(r.Name, pattern) ||
            EF.Functions.Like(r.StartPoint, pattern) ||
            EF.Functions.Like(r.EndPoint, pattern));
    }

    /// <summary>
    /// Routes are listed in order of Code.
    /// </summary>
    protected override IQueryable<TransportRoute> Query(EducationDbContext context)
        => context.Routes.OrderBy(r => r.Code);

    /// <summary>
    /// A new instance is filled property by property. A property added to TransportRoute is not
    /// copied unless it is added here too.
    /// </summary>
    protected override TransportRoute Clone(TransportRoute s) => new()
    {
        Id = s.Id,
        SerialNumber = s.SerialNumber,
        CreatedUtc = s.CreatedUtc,
        CreatedBy = s.CreatedBy,
        UpdatedUtc = s.UpdatedUtc,
        UpdatedBy = s.UpdatedBy,
        Code = s.Code,
        Name = s.Name,
        StartPoint = s.StartPoint,
        EndPoint = s.EndPoint,
        DistanceKm = s.DistanceKm,
        MonthlyFee = s.MonthlyFee,
        IsActive = s.IsActive,
    };

    /// <summary>
    /// Only the editable fields are joined with "|", for example "R1|North|A|B|12.5|1500|True". Two
    /// states that differ only in serial number or audit fields give the same string.
    /// </summary>
    protected override string Fingerprint(TransportRoute e)
        => string.Join("|", e.Code, e.Name, e.StartPoint, e.EndPoint, e.DistanceKm, e.MonthlyFee, e.IsActive);

    /// <summary>
    /// Each entry pairs a header with a value selector. Created and Updated export the local-time
    /// properties rather than the UTC fields.
    /// </summary>
    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Route No", e => e.SerialNumber),
        Col("Code", e => e.Code),
        Col("Name", e => e.Name),
        Col("Start point", e => e.StartPoint),
        Col("End point", e => e.EndPoint),
        Col("Distance (km)", e => e.DistanceKm),
        Col("Monthly fee", e => e.MonthlyFee),
        Col("Active", e => e.IsActive),
        Col("Created", e => e.CreatedLocal),
        Col("Updated", e => e.UpdatedLocal),
    ];

    /// <summary>
    /// Applied to Routes above as [Routes.NoPrerenderRenderMode], this attribute gives the page
    /// RenderModes.InteractiveNoPrerender as its render mode.
    /// </summary>
    private sealed class NoPrerenderRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
    }
}
