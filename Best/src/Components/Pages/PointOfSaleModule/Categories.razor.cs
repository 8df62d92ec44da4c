/*
 * Provides the product-category entry page on top of PosEntryPage<ProductCategory>, building its
 * UI in code rather than markup. BuildRenderTree hands EntryScreen the page itself as
 * IEntryScreen, along with render fragments for the edit form and the grid columns. The form
 * editors bind straight to the inherited Entity. The overrides supply the sequence key, serial
 * prefix, search filter, ordering, copy, fingerprint and export columns that the base class and
 * EntryScreen call back into. Before a save, the name is trimmed and checked against existing rows
 * for duplicates.
 */
using System.Linq.Expressions;
using Best.Controls;
using Best.Core.Components;
using Best.Core.Components.Entry;
using Best.Core.Components.Pages;
using Best.Core.Entry;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using PointOfSale.Data;
using PointOfSale.Models;

namespace Best.Components.Pages.PointOfSaleModule;

[Microsoft.AspNetCore.Components.Route("/point-of-sale/categories")]
[Categories.NoPrerenderMode]
[Microsoft.AspNetCore.Authorization.Authorize(Policy = "PageAccess")]
public class Categories : PosEntryPage<ProductCategory>
{
    protected override string SequenceKey => "PosCategory";
    protected override string SerialPrefix => "CT";
    protected override string EntityLabel => "category";

    protected override string DisplayName(ProductCategory entity) => entity.Name;

    /// <summary>
    /// Pairs a property name with the CSS selector of its input; the selector must stay in step
    /// with the InputId given in BuildNameEditor, with a leading '#'.
    /// </summary>
    private static readonly (string name, string inputId)[] ValidatedFields =
    [
        ("Name", "#categoryNameInput"),
    ];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // When Disabled is set, only NotFoundContent renders and none of the entry screen is
        // built.
        if (Disabled)
        {
            builder.OpenComponent<NotFoundContent>(0);
            builder.CloseComponent();
            return;
        }

        // The sequence numbers are fixed per call site and stay distinct across the helper
        // methods, so the renderer can match frames between renders; give new frames unused
        // numbers rather than renumbering existing ones.
        builder.OpenComponent<EntryScreen>(1);
        builder.AddComponentParameter(2, "Title", "Categories");
        builder.AddComponentParameter(3, "Page", (IEntryScreen)this);
        builder.AddComponentParameter(4, "ValidatedFields", ValidatedFields);
        builder.AddAttribute(5, "Fields", (RenderFragment)BuildFields);
        builder.AddAttribute(46, "Columns", (RenderFragment)BuildColumns);
        builder.CloseComponent();
    }

    private void BuildFields(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxFormLayout>(6);
        builder.AddComponentParameter(7, "CssClass", "w-100 floating-form");
        builder.AddComponentParameter(8, "CaptionPosition", CaptionPosition.Horizontal);
        builder.AddAttribute(9, "ChildContent", (RenderFragment)BuildFormItems);
        builder.CloseComponent();
    }

    private void BuildFormItems(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxFormLayoutItem>(10);
        builder.AddComponentParameter(11, "Caption", "Category No");
        builder.AddComponentParameter(12, "ColSpanMd", 4);
        // The context argument is ignored; the lambda returns the method group as the item's
        // content.
        builder.AddAttribute(13, "ChildContent", (RenderFragment<object>)(_ => BuildSerialEditor));
        builder.CloseComponent();

        builder.OpenComponent<DxFormLayoutItem>(21);
        builder.AddComponentParameter(22, "Caption", "Name");
        builder.AddComponentParameter(23, "ColSpanMd", 8);
        builder.AddAttribute(24, "ChildContent", (RenderFragment<object>)(_ => BuildNameEditor));
        builder.CloseComponent();

        builder.OpenComponent<DxFormLayoutItem>(36);
        builder.AddComponentParameter(37, "ColSpanMd", 12);
        builder.AddAttribute(38, "ChildContent", (RenderFragment<object>)(_ => BuildActiveEditor));
        builder.CloseComponent();
    }

    private void BuildSerialEditor(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxTextBox>(14);
        builder.AddComponentParameter(15, "InputId", SerialInputId);
        builder.AddComponentParameter(16, "NullText", "#auto on save - or type one + Enter to open it");
        builder.AddComponentParameter(17, "Text", Entity.SerialNumber);
        builder.AddComponentParameter(18, "TextChanged", EventCallback.Factory.Create<string>(this, value => Entity.SerialNumber = value));
        // Text, TextChanged and TextExpression together form a two-way binding; the expression is
        // what lets validation tie messages to Entity.SerialNumber.
        builder.AddComponentParameter(19, "TextExpression", (Expression<Func<string>>)(() => Entity.SerialNumber));
        builder.CloseComponent();
    }

    private void BuildNameEditor(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxTextBox>(25);
        builder.AddComponentParameter(26, "InputId", "categoryNameInput");
        builder.AddComponentParameter(27, "CssClass", "required-field");
        builder.AddComponentParameter(28, "NullText", "#e.g. Groceries, Dairy, Hardware");
        builder.AddComponentParameter(29, "Text", Entity.Name);
        builder.AddComponentParameter(30, "TextChanged", EventCallback.Factory.Create<string>(this, value => Entity.Name = value));
        builder.AddComponentParameter(31, "TextExpression", (Expression<Func<string>>)(() => Entity.Name));
        builder.CloseComponent();

        // Shows the messages for Entity.Name held by the cascading EditContext under the name box.
        builder.OpenComponent<ValidationMessage<string>>(33);
        builder.AddComponentParameter(34, "For", (Expression<Func<string>>)(() => Entity.Name));
        builder.CloseComponent();
    }

    private void BuildActiveEditor(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxCheckBox<bool>>(39);
        builder.AddComponentParameter(40, "LabelPosition", LabelPosition.Right);
        builder.AddComponentParameter(41, "Checked", Entity.IsActive);
        builder.AddComponentParameter(42, "CheckedChanged", EventCallback.Factory.Create<bool>(this, value => Entity.IsActive = value));
        builder.AddComponentParameter(43, "CheckedExpression", (Expression<Func<bool>>)(() => Entity.IsActive));
        // The label is passed as child content so it renders beside the box, to the right.
        builder.AddAttribute(44, "ChildContent", (RenderFragment)(label => label.AddContent(45, "Active")));
        builder.CloseComponent();
    }

    /// <summary>
    /// Static because the columns use no instance state; FieldName strings must match
    /// ProductCategory property names, since they are not checked at compile time.
    /// </summary>
    private static void BuildColumns(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxGridDataColumn>(47);
        builder.AddComponentParameter(48, "VisibleIndex", 0);
        builder.AddComponentParameter(49, "FieldName", "SerialNumber");
        builder.AddComponentParameter(50, "Caption", "Category No");
        builder.AddComponentParameter(51, "Width", "130px");
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(53);
        builder.AddComponentParameter(54, "VisibleIndex", 1);
        builder.AddComponentParameter(55, "FieldName", "Name");
        builder.AddComponentParameter(56, "MinWidth", 220);
        builder.CloseComponent();

        builder.OpenComponent<ActiveColumn>(58);
        builder.CloseComponent();

        builder.OpenComponent<AuditColumns>(60);
        builder.CloseComponent();
    }

    protected override async Task<bool> ValidateBeforeSaveAsync()
    {
        // Trimming first means " Dairy " is stored and compared as "Dairy"; a null name becomes
        // empty.
        Entity.Name = Entity.Name?.Trim() ?? string.Empty;
        // A fresh context is created from the factory for this one query and disposed when the
        // method returns.
        await using var context = await DbFactory.CreateDbContextAsync();
        // An empty name skips the query and passes this check. Excluding the entity's own Id lets
        // an existing category be re-saved under its unchanged name, while a second row named
        // "Dairy" with another Id is reported.
        var duplicate = Entity.Name.Length > 0
            && await context.ProductCategories.AnyAsync(c => c.Name == Entity.Name && c.Id != Entity.Id);
        if (duplicate)
        {
            ShowError($"There is already a category named {Entity.Name}.");
            return false;
        }
        return true;
    }

    protected override IQueryable<ProductCategory> ApplySearch(IQueryable<ProductCategory> query, string text)
    {
        // One pattern is matched against either the serial number or the name, so a row matches if
        // either column does.
        var pattern = LikePattern(text);
        return query.Where(c => EF.Functions.Like(c.SerialNumber, pattern) || EF.Functions.Like(c.Name, pattern));
    }

    protected override IQueryable<ProductCategory> Query(PointOfSaleDbContext context) =>
        context.ProductCategories.OrderBy(c => c.Name);

    /// <summary>
    /// Builds a separate instance field by field; a property added to ProductCategory is not
    /// carried over unless it is also listed here.
    /// </summary>
    protected override ProductCategory Clone(ProductCategory s) => new()
    {
        Id = s.Id,
        SerialNumber = s.SerialNumber,
        Name = s.Name,
        IsActive = s.IsActive,
        CreatedUtc = s.CreatedUtc,
        CreatedBy = s.CreatedBy,
        UpdatedUtc = s.UpdatedUtc,
        UpdatedBy = s.UpdatedBy,
    };

    /// <summary>
    /// Only Name and IsActive are included, so serial and audit values never change the result; an
    /// active category named Dairy gives "Dairy|True".
    /// </summary>
    protected override string Fingerprint(ProductCategory e) =>
        string.Join('|', e.Name, e.IsActive);

    /// <summary>
    /// Each entry pairs a header with a value selector; the local-time audit properties are
    /// exported rather than the UTC ones.
    /// </summary>
    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Category No", e => e.SerialNumber),
        Col("Name", e => e.Name),
        Col("Active", e => e.IsActive),
        Col("Created", e => e.CreatedLocal),
        Col("Updated", e => e.UpdatedLocal),
    ];

    /// <summary>
    /// Backs the [Categories.NoPrerenderMode] attribute on the page, setting its render mode to
    /// RenderModes.InteractiveNoPrerender.
    /// </summary>
    private sealed class NoPrerenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
    }
}
