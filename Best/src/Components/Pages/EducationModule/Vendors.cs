/*
 * A Blazor page for entering, searching, listing and exporting vendor records, built in C# through
 * a RenderTreeBuilder rather than Razor markup. It renders an EntryScreen and passes this page in
 * as its IEntryScreen, along with the validated-field map and two render fragments: one for the
 * edit form and one for the grid columns. The overrides supply the vendor-specific pieces of the
 * entry workflow: the ordered query and text search, copying and fingerprinting for change
 * tracking, normalising before save, and the export column list.
 */
using System.Linq.Expressions;
using Best.Controls;
using Best.Core.Components;
using Best.Core.Components.Entry;
using Best.Core.Components.Pages;
using Best.Core.Entry;
using DevExpress.Blazor;
using DevExpress.Blazor.Grid;
using Education.Data;
using Education.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;

namespace Best.Components.Pages.EducationModule;

/// <summary>
/// <b>Education → Vendors</b> — the outside firms the institute buys items and services from.
/// </summary>
[Authorize(Policy = "PageAccess")]
[Route("/education/vendors")]
[Vendors.InteractiveNoPrerenderMode]
public class Vendors : EduEntryPage<Education.Models.Vendor>
{
    /// <summary>
    /// Pairs each validated field's label with a CSS selector. The ids match the InputId values
    /// that RenderFields gives the Name, Phone, Email and GSTIN boxes, so each selector points at a
    /// rendered input.
    /// </summary>
    private static readonly (string Label, string Selector)[] ValidatedFields =
    [
        ("Name", "#vendorNameInput"),
        ("Phone", "#vendorPhoneInput"),
        ("Email", "#vendorEmailInput"),
        ("Gstin", "#vendorGstinInput"),
    ];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // When Disabled is set, only NotFoundContent is rendered, and the method returns before
        // any entry screen is built.
        if (Disabled)
        {
            builder.OpenComponent<NotFoundContent>(0);
            builder.CloseComponent();
            return;
        }

        // Sequence numbers are fixed literals so that Blazor's diff can match frames across
        // renders. They must stay constant and must not be computed.
        builder.OpenComponent<EntryScreen>(1);
        builder.AddComponentParameter(2, "Title", "Vendors");
        builder.AddComponentParameter(3, "Page", (IEntryScreen)this);
        builder.AddComponentParameter(4, "ValidatedFields", ValidatedFields);
        builder.AddComponentParameter(5, "Fields", (RenderFragment)RenderFields);
        builder.AddComponentParameter(6, "Columns", (RenderFragment)RenderColumns);
        builder.CloseComponent();
    }

    protected override string SequenceKey => "EduVendor";
    protected override string SerialPrefix => "VN";
    protected override string EntityLabel => "vendor";

    protected override string DisplayName(Education.Models.Vendor entity) => entity.Name;

    // Tidy the typed fields + keep the lookup keys in the DB shape (a GSTIN is always uppercase) so
    // a change compares cleanly against the saved-baseline fingerprint.
    protected override void PrepareForSave(Education.Models.Vendor entity)
    {
        base.PrepareForSave(entity);
        entity.Name = entity.Name?.Trim() ?? string.Empty;
        // For example, " ab12 " is saved as "AB12" and "   " is saved as null, so a blank GSTIN
        // and a missing one both add an empty segment to the fingerprint.
        entity.Gstin = string.IsNullOrWhiteSpace(entity.Gstin) ? null : entity.Gstin.Trim().ToUpperInvariant();
    }

    protected override IQueryable<Education.Models.Vendor> ApplySearch(IQueryable<Education.Models.Vendor> query, string text)
    {
        // Wrap the needle (`%`/`_`/`\`) so "%text%" works as a plain "contains".
        var pat = LikePattern(text);
        // The conditions are OR-ed, so a row matches when any one of the six columns contains the
        // text. Email and Address are not searched, and a NULL column simply fails its LIKE test.
        return query.Where(v => EF.Functions.Like(v.SerialNumber, pat)
            || EF.Functions.Like(v.Name, pat)
            || EF.Functions.Like(v.ContactPerson, pat)
            || EF.Functions.Like(v.Phone, pat)
            || EF.Functions.Like(v.City, pat)
            || EF.Functions.Like(v.Gstin, pat));
    }

    /// <summary>
    /// Rows are listed newest first. Id breaks ties between rows with the same CreatedUtc, which
    /// keeps the order stable.
    /// </summary>
    protected override IQueryable<Education.Models.Vendor> Query(EducationDbContext context)
        => context.Vendors.OrderByDescending(v => v.CreatedUtc).ThenByDescending(v => v.Id);

    /// <summary>
    /// Builds a new instance field by field, so editing the copy leaves the source untouched. A
    /// property added to Vendor has to be added here and in Fingerprint, or it will be neither
    /// copied nor compared.
    /// </summary>
    protected override Education.Models.Vendor Clone(Education.Models.Vendor s) => new()
    {
        Id = s.Id, SerialNumber = s.SerialNumber, CreatedUtc = s.CreatedUtc,
        CreatedBy = s.CreatedBy, UpdatedUtc = s.UpdatedUtc, UpdatedBy = s.UpdatedBy,
        Name = s.Name,
        ContactPerson = s.ContactPerson,
        Phone = s.Phone,
        Email = s.Email,
        Address = s.Address,
        City = s.City,
        Gstin = s.Gstin,
        IsActive = s.IsActive,
    };

    /// <summary>
    /// Covers only user-editable fields and leaves out the serial and audit stamps, so saving does
    /// not by itself make a record look changed. A null value joins as an empty segment, and
    /// IsActive joins as "True" or "False".
    /// </summary>
    protected override string Fingerprint(Education.Models.Vendor e) => string.Join("|",
        e.Name, e.ContactPerson, e.Phone, e.Email, e.Address, e.City, e.Gstin, e.IsActive);

    /// <summary>
    /// The order of this list is the order of the exported columns.
    /// </summary>
    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Vendor No", e => e.SerialNumber),
        Col("Name", e => e.Name),
        Col("Contact person", e => e.ContactPerson),
        Col("Phone", e => e.Phone),
        Col("Email", e => e.Email),
        Col("Address", e => e.Address),
        Col("City", e => e.City),
        Col("GSTIN", e => e.Gstin),
        Col("Active", e => e.IsActive),
        Col("Created", e => e.CreatedLocal),
        Col("Updated", e => e.UpdatedLocal),
    ];

    /// <summary>
    /// Each form item gets its own outer sequence number (10, 20, … 90). TextItem wraps each item
    /// in a region so its inner numbering can restart at 0.
    /// </summary>
    private void RenderFields(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxFormLayout>(0);
        builder.AddComponentParameter(1, "CssClass", "w-100 floating-form");
        builder.AddComponentParameter(2, "CaptionPosition", CaptionPosition.Horizontal);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(items =>
        {
            // Arguments are sequence, caption, column span, input id, placeholder, getter, setter
            // and binding expression. Only Name is required. Name, Phone, Email and GSTIN are
            // validated, which matches ValidatedFields.
            TextItem(items, 10, "Vendor No", 3, SerialInputId, "#auto on save - or type one + Enter to open it",
                () => Entity.SerialNumber, value => Entity.SerialNumber = value, () => Entity.SerialNumber);
            TextItem(items, 20, "Name", 5, "vendorNameInput", "#the firm's name",
                () => Entity.Name, value => Entity.Name = value, () => Entity.Name, required: true, validated: true);
            TextItem(items, 30, "Contact person", 4, "vendorContactInput", "#whom to ask for - optional",
                () => Entity.ContactPerson, value => Entity.ContactPerson = value, () => Entity.ContactPerson);
            TextItem(items, 40, "Phone", 3, "vendorPhoneInput", "#optional",
                () => Entity.Phone, value => Entity.Phone = value, () => Entity.Phone, validated: true);
            TextItem(items, 50, "Email", 4, "vendorEmailInput", "#optional",
                () => Entity.Email, value => Entity.Email = value, () => Entity.Email, validated: true);
            TextItem(items, 60, "GSTIN", 3, "vendorGstinInput", "#15 characters - optional",
                () => Entity.Gstin, value => Entity.Gstin = value, () => Entity.Gstin, validated: true);

            // The Active checkbox is built inline because TextItem only produces string text
            // boxes. CheckedExpression ties it to Entity.IsActive for form validation.
            items.OpenComponent<DxFormLayoutItem>(70);
            items.AddComponentParameter(71, "ColSpanMd", 2);
            items.AddComponentParameter(72, "ChildContent", (RenderFragment<object>)(_ => content =>
            {
                content.OpenComponent<DxCheckBox<bool>>(0);
                content.AddComponentParameter(1, "LabelPosition", LabelPosition.Left);
                content.AddComponentParameter(2, "Checked", Entity.IsActive);
                content.AddComponentParameter(3, "CheckedChanged", EventCallback.Factory.Create<bool>(this, value => Entity.IsActive = value));
                content.AddComponentParameter(4, "CheckedExpression", (Expression<Func<bool>>)(() => Entity.IsActive));
                content.AddComponentParameter(5, "ChildContent", (RenderFragment)(label => label.AddContent(0, "Active")));
                content.CloseComponent();
            }));
            items.CloseComponent();

            // Address spans 8 of the medium-width columns, the widest field on the form.
            TextItem(items, 80, "Address", 8, "vendorAddressInput", "#optional",
                () => Entity.Address, value => Entity.Address = value, () => Entity.Address);
            TextItem(items, 90, "City", 4, "vendorCityInput", "#optional",
                () => Entity.City, value => Entity.City = value, () => Entity.City);
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Opens a region at the caller's sequence number so the inner numbers 0–8 cannot clash between
    /// items. The required flag adds only a CSS class. The validated flag adds a ValidationMessage
    /// bound to the same expression, which shows messages for that property under its box.
    /// </summary>
    private void TextItem(RenderTreeBuilder builder, int sequence, string caption, int colSpan, string inputId,
        string nullText, Func<string> get, Action<string> set, Expression<Func<string>> expression,
        bool required = false, bool validated = false)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<DxFormLayoutItem>(0);
        builder.AddComponentParameter(1, "Caption", caption);
        builder.AddComponentParameter(2, "ColSpanMd", colSpan);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment<object>)(_ => content =>
        {
            content.OpenComponent<DxTextBox>(0);
            content.AddComponentParameter(1, "InputId", inputId);
            if (required)
                content.AddComponentParameter(2, "CssClass", "required-field");
            content.AddComponentParameter(3, "NullText", nullText);
            // get() runs at render time, so the box shows Entity's current value on every render.
            // Because the callback is created with this as its receiver, each change writes back
            // through set and re-renders the page.
            content.AddComponentParameter(4, "Text", get());
            content.AddComponentParameter(5, "TextChanged", EventCallback.Factory.Create<string>(this, set));
            content.AddComponentParameter(6, "TextExpression", expression);
            content.CloseComponent();
            if (validated)
            {
                content.OpenComponent<ValidationMessage<string>>(7);
                content.AddComponentParameter(8, "For", expression);
                content.CloseComponent();
            }
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Name is built inline because DataColumn always sets a fixed Width, whereas Name needs a
    /// MinWidth of 200 so it can stretch. VisibleIndex values 0–5 set the grid order.
    /// </summary>
    private static void RenderColumns(RenderTreeBuilder builder)
    {
        DataColumn(builder, 0, 0, "SerialNumber", "Vendor No", "115px");

        builder.OpenComponent<DxGridDataColumn>(10);
        builder.AddComponentParameter(11, "VisibleIndex", 1);
        builder.AddComponentParameter(12, "FieldName", "Name");
        builder.AddComponentParameter(13, "MinWidth", 200);
        builder.CloseComponent();

        DataColumn(builder, 20, 2, "ContactPerson", "Contact person", "170px");
        // A null caption leaves the Caption parameter unset, so the grid's default caption
        // applies.
        DataColumn(builder, 30, 3, "Phone", null, "140px");
        DataColumn(builder, 40, 4, "City", null, "140px");
        DataColumn(builder, 50, 5, "Gstin", "GSTIN", "160px");

        // The active flag and audit columns come from shared components that receive no parameters
        // here.
        builder.OpenComponent<ActiveColumn>(60);
        builder.CloseComponent();
        builder.OpenComponent<AuditColumns>(61);
        builder.CloseComponent();
    }

    /// <summary>
    /// Like TextItem, this uses a region so each column's inner sequence numbers stay independent
    /// of the caller's. Caption is added only when one is given.
    /// </summary>
    private static void DataColumn(RenderTreeBuilder builder, int sequence, int visibleIndex, string fieldName, string? caption, string width)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<DxGridDataColumn>(0);
        builder.AddComponentParameter(1, "VisibleIndex", visibleIndex);
        builder.AddComponentParameter(2, "FieldName", fieldName);
        if (caption != null)
            builder.AddComponentParameter(3, "Caption", caption);
        builder.AddComponentParameter(4, "Width", width);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Supplies the mode applied by the attribute on Vendors: interactive rendering without
    /// prerendering. It is nested and private, so it is scoped to this page.
    /// </summary>
    private sealed class InteractiveNoPrerenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
    }
}
