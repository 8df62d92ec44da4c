/*
 * Defines the brand entry page, which builds its markup in code with RenderTreeBuilder instead of
 * Razor markup and relies on PosEntryPage<Brand> for the shared entry workflow. BuildRenderTree
 * passes the page itself, a title, the required-field list and two render fragments (form fields
 * and grid columns) to EntryScreen. Before a save, ValidateBeforeSaveAsync normalizes Code and
 * Name and checks Code for uniqueness in the database. The base page calls the remaining overrides
 * for search, ordering, copying, fingerprinting and export.
 */
using System.Linq.Expressions;
using Best.Controls;
using Best.Core.Components;
using Best.Core.Components.Entry;
using Best.Core.Components.Pages;
using Best.Core.Entry;
using Best.Core.Security;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;
using PointOfSale.Data;
using PointOfSale.Models;

namespace Best.Components.Pages.PointOfSaleModule;

/// <summary>
/// Access is gated by the "PageAccess" policy, and the render mode comes from the nested
/// InteractiveNoPrerenderAttribute declared at the end of this class.
/// </summary>
[Authorize(Policy = "PageAccess")]
[Route("/point-of-sale/brands")]
[InteractiveNoPrerender]
public class Brands : PosEntryPage<Brand>
{
    // The required controls in visual order.
    private static readonly (string Caption, string ControlSelector)[] ValidatedFields =
    [
        ("Code", "#brandCodeInput"),
        ("Name", "#brandNameInput"),
    ];

    /// <summary>
    /// These values are handed to the base page as overrides. DisplayName shows the Name value
    /// after ValidateBeforeSaveAsync has trimmed it.
    /// </summary>
    protected override string SequenceKey => "PosBrand";
    protected override string SerialPrefix => "BR";
    protected override string EntityLabel => "brand";
    protected override string DisplayName(Brand entity) => entity.Name;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // When the page is disabled, only NotFoundContent is rendered and the entry screen is
        // skipped entirely.
        if (Disabled)
        {
            builder.OpenComponent<NotFoundContent>(0);
            builder.CloseComponent();
            return;
        }

        // The page passes itself as IEntryScreen so EntryScreen can call back into it. Sequence
        // numbers are fixed literals so the renderer can match frames across renders, so keep them
        // constant when editing.
        builder.OpenComponent<EntryScreen>(1);
        builder.AddComponentParameter(2, "Title", "Brands");
        builder.AddComponentParameter(3, "Page", (IEntryScreen)this);
        builder.AddComponentParameter(4, "ValidatedFields", ValidatedFields);
        builder.AddAttribute(5, "Fields", (RenderFragment)BuildFields);
        builder.AddAttribute(61, "Columns", (RenderFragment)BuildColumns);
        builder.CloseComponent();
    }

    private void BuildFields(RenderTreeBuilder builder)
    {
        // The three text items have widths 4 + 3 + 5 = 12, so they fill one row on medium screens.
        // The checkbox spans 12 columns and sits on its own row.
        builder.OpenComponent<DxFormLayout>(6);
        builder.AddComponentParameter(7, "CssClass", "w-100 floating-form");
        builder.AddComponentParameter(8, "CaptionPosition", CaptionPosition.Horizontal);
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(items =>
        {
            items.OpenComponent<DxFormLayoutItem>(10);
            items.AddComponentParameter(11, "Caption", "Brand No");
            items.AddComponentParameter(12, "ColSpanMd", 4);
            items.AddAttribute(13, "ChildContent", (RenderFragment<object>)(_ => item =>
            {
                // Binds Entity.SerialNumber through Text, TextChanged and TextExpression. The
                // input id comes from the base page's SerialInputId.
                item.OpenComponent<DxTextBox>(14);
                item.AddComponentParameter(15, "InputId", SerialInputId);
                item.AddComponentParameter(16, "NullText", "#auto on save - or type one + Enter to open it");
                item.AddComponentParameter(17, "Text", Entity.SerialNumber);
                item.AddComponentParameter(18, "TextChanged", EventCallback.Factory.Create<string>(this, value => Entity.SerialNumber = value));
                item.AddComponentParameter(19, "TextExpression", (Expression<Func<string>>)(() => Entity.SerialNumber));
                item.CloseComponent();
            }));
            items.CloseComponent();

            items.OpenComponent<DxFormLayoutItem>(21);
            items.AddComponentParameter(22, "Caption", "Code");
            items.AddComponentParameter(23, "ColSpanMd", 3);
            items.AddAttribute(24, "ChildContent", (RenderFragment<object>)(_ => item =>
            {
                // The "brandCodeInput" id must match the "#brandCodeInput" selector in
                // ValidatedFields, so change both together. The ValidationMessage below shows
                // messages for the same Entity.Code expression.
                item.OpenComponent<DxTextBox>(25);
                item.AddComponentParameter(26, "InputId", "brandCodeInput");
                item.AddComponentParameter(27, "CssClass", "required-field");
                item.AddComponentParameter(28, "NullText", "#short code, e.g. BDR");
                item.AddComponentParameter(29, "Text", Entity.Code);
                item.AddComponentParameter(30, "TextChanged", EventCallback.Factory.Create<string>(this, value => Entity.Code = value));
                item.AddComponentParameter(31, "TextExpression", (Expression<Func<string>>)(() => Entity.Code));
                item.CloseComponent();
                item.OpenComponent<ValidationMessage<string>>(33);
                item.AddComponentParameter(34, "For", (Expression<Func<string>>)(() => Entity.Code));
                item.CloseComponent();
            }));
            items.CloseComponent();

            items.OpenComponent<DxFormLayoutItem>(36);
            items.AddComponentParameter(37, "Caption", "Name");
            items.AddComponentParameter(38, "ColSpanMd", 5);
            items.AddAttribute(39, "ChildContent", (RenderFragment<object>)(_ => item =>
            {
                // The "brandNameInput" id pairs with the "#brandNameInput" selector in
                // ValidatedFields, so these two must stay in sync.
                item.OpenComponent<DxTextBox>(40);
                item.AddComponentParameter(41, "InputId", "brandNameInput");
                item.AddComponentParameter(42, "CssClass", "required-field");
                item.AddComponentParameter(43, "NullText", "#the brand's name");
                item.AddComponentParameter(44, "Text", Entity.Name);
                item.AddComponentParameter(45, "TextChanged", EventCallback.Factory.Create<string>(this, value => Entity.Name = value));
                item.AddComponentParameter(46, "TextExpression", (Expression<Func<string>>)(() => Entity.Name));
                item.CloseComponent();
                item.OpenComponent<ValidationMessage<string>>(48);
                item.AddComponentParameter(49, "For", (Expression<Func<string>>)(() => Entity.Name));
                item.CloseComponent();
            }));
            items.CloseComponent();

            items.OpenComponent<DxFormLayoutItem>(51);
            items.AddComponentParameter(52, "ColSpanMd", 12);
            items.AddAttribute(53, "ChildContent", (RenderFragment<object>)(_ => item =>
            {
                // Two-way binding to Entity.IsActive, with the "Active" label placed to the right
                // of the box.
                item.OpenComponent<DxCheckBox<bool>>(54);
                item.AddComponentParameter(55, "LabelPosition", LabelPosition.Right);
                item.AddComponentParameter(56, "Checked", Entity.IsActive);
                item.AddComponentParameter(57, "CheckedChanged", EventCallback.Factory.Create<bool>(this, value => Entity.IsActive = value));
                item.AddComponentParameter(58, "CheckedExpression", (Expression<Func<bool>>)(() => Entity.IsActive));
                item.AddAttribute(59, "ChildContent", (RenderFragment)(label => label.AddContent(60, "Active")));
                item.CloseComponent();
            }));
            items.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The method is static because the columns depend only on field names, not on instance state.
    /// Each FieldName string must match a Brand property name, and VisibleIndex orders the columns
    /// 0, 1, 2 before the shared active and audit columns are appended.
    /// </summary>
    private static void BuildColumns(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxGridDataColumn>(62);
        builder.AddComponentParameter(63, "VisibleIndex", 0);
        builder.AddComponentParameter(64, "FieldName", "SerialNumber");
        builder.AddComponentParameter(65, "Caption", "Brand No");
        builder.AddComponentParameter(66, "Width", "120px");
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(68);
        builder.AddComponentParameter(69, "VisibleIndex", 1);
        builder.AddComponentParameter(70, "FieldName", "Code");
        builder.AddComponentParameter(71, "Width", "120px");
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(73);
        builder.AddComponentParameter(74, "VisibleIndex", 2);
        builder.AddComponentParameter(75, "FieldName", "Name");
        builder.AddComponentParameter(76, "MinWidth", 200);
        builder.CloseComponent();

        builder.OpenComponent<ActiveColumn>(78);
        builder.CloseComponent();

        builder.OpenComponent<AuditColumns>(80);
        builder.CloseComponent();
    }

    /// <summary>
    /// Normalization runs before the duplicate check, so it compares stored form: " bdr " becomes
    /// "BDR", and a null Code or Name becomes an empty string.
    /// </summary>
    protected override async Task<bool> ValidateBeforeSaveAsync()
    {
        Entity.Code = Entity.Code?.Trim().ToUpperInvariant() ?? string.Empty;
        Entity.Name = Entity.Name?.Trim() ?? string.Empty;

        // A fresh context is created for this check and disposed by await using when the method
        // returns.
        await using var context = await DbFactory.CreateDbContextAsync();
        // Excluding the entity's own Id lets an existing brand be saved again with its unchanged
        // code. An empty code skips the lookup altogether.
        if (Entity.Code.Length > 0 && await context.Brands.AnyAsync(b => b.Code == Entity.Code && b.Id != Entity.Id))
        {
            // Returning false after showing the error signals the base page to stop the save.
            ShowError($"The code {Entity.Code} is already used by another brand.");
            return false;
        }

        return true;
    }

    protected override IQueryable<Brand> ApplySearch(IQueryable<Brand> query, string text)
    {
        // One pattern is matched against the serial number, code and name, and a row is kept if
        // any of the three matches.
        var pattern = LikePattern(text);
        return query.Where(b => EF.Functions.Like(b.SerialNumber, pattern)
            || EF.Functions.Like(b.Code, pattern)
            || EF.Functions.Like(b.Name, pattern));
    }

    /// <summary>
    /// The list is ordered by Code.
    /// </summary>
    protected override IQueryable<Brand> Query(PointOfSaleDbContext context) =>
        context.Brands.OrderBy(b => b.Code);

    /// <summary>
    /// Every Brand field, including Id and the audit fields, is copied into a new instance. A
    /// property added to Brand must also be added here, or it will be lost in the copy.
    /// </summary>
    protected override Brand Clone(Brand s) => new()
    {
        Id = s.Id,
        SerialNumber = s.SerialNumber,
        CreatedUtc = s.CreatedUtc,
        CreatedBy = s.CreatedBy,
        UpdatedUtc = s.UpdatedUtc,
        UpdatedBy = s.UpdatedBy,
        Code = s.Code,
        Name = s.Name,
        IsActive = s.IsActive,
    };

    /// <summary>
    /// Only the editable fields are joined, e.g. Code "BDR", Name "Border", active gives
    /// "BDR|Border|True". SerialNumber and audit values are left out, so changing them does not
    /// alter the fingerprint.
    /// </summary>
    protected override string Fingerprint(Brand e) => string.Join('|', e.Code, e.Name, e.IsActive);

    /// <summary>
    /// The export columns appear in this order, with timestamps taken from the local-time
    /// properties CreatedLocal and UpdatedLocal.
    /// </summary>
    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Brand No", e => e.SerialNumber),
        Col("Code", e => e.Code),
        Col("Name", e => e.Name),
        Col("Active", e => e.IsActive),
        Col("Created", e => e.CreatedLocal),
        Col("Updated", e => e.UpdatedLocal),
    ];

    /// <summary>
    /// Applied to this page as [InteractiveNoPrerender], which selects
    /// RenderModes.InteractiveNoPrerender for this component.
    /// </summary>
    private sealed class InteractiveNoPrerenderAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
    }
}
