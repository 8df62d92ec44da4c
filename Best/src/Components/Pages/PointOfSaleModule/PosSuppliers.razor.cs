/*
 * Renders the point-of-sale supplier master screen on top of a shared party-page base, which this
 * class feeds with a sequence key, serial prefix, label and the Suppliers set. Each render either
 * shows a not-found block when Disabled is set, or hands an EntryScreen this page as its
 * IEntryScreen plus two fragments. One fragment is the entry form, the other the grid columns. The
 * form binds a serial-number box to Entity.SerialNumber and reuses PosPartyFields for the
 * remaining party details on the same entity.
 */
#nullable disable
using Best.Core.Components;
using Best.Core.Components.Entry;
using Best.Core.Components.Pages;
using Best.Core.Entry;
using Best.Controls;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;
using PointOfSale.Models;
using System.Linq.Expressions;
using System;
using PointOfSale.Data;

namespace Best.Components.Pages.PointOfSaleModule;

/// <summary>
/// POS → Masters → Suppliers: inline master. POS hosts its own parties (not Sales/Purchase).
/// </summary>
[Authorize(Policy = "PageAccess")]
[Route("/point-of-sale/suppliers")]
[InteractiveNoPrerender]
public class PosSuppliers : PosPartyPage<PosSupplier>
{
    /// <summary>
    /// The base class reads these overrides; Set maps any context to its Suppliers set, so base
    /// data access works on supplier rows.
    /// </summary>
    protected override string SequenceKey => "PosSupplier";
    protected override string SerialPrefix => "PS";
    protected override string EntityLabel => "supplier";
    protected override DbSet<PosSupplier> Set(PointOfSaleDbContext context) => context.Suppliers;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The early return keeps EntryScreen and its fragments from rendering at all while
        // Disabled is true.
        if (Disabled)
        {
            builder.OpenComponent<NotFoundContent>(0);
            builder.CloseComponent();
            return;
        }

        // Sequence numbers are fixed literals, unique across this file's fragments (Columns takes
        // 24 after the form's 6–23), so keep new ones unique and constant for diffing.
        builder.OpenComponent<EntryScreen>(1);
        builder.AddComponentParameter(2, "Title", "POS Suppliers");
        // Passing the page itself lets EntryScreen call back into the base through the
        // IEntryScreen interface.
        builder.AddComponentParameter(3, "Page", (IEntryScreen)this);
        builder.AddComponentParameter(4, "ValidatedFields", PartyValidatedFields);
        // Both fragments are method groups, so nothing is built until EntryScreen renders them.
        builder.AddComponentParameter(5, "Fields", (RenderFragment)BuildFields);
        builder.AddComponentParameter(24, "Columns", (RenderFragment)BuildColumns);
        builder.CloseComponent();
    }

    private void BuildFields(RenderTreeBuilder fields)
    {
        fields.OpenComponent<DxFormLayout>(6);
        fields.AddComponentParameter(7, "CssClass", "w-100 floating-form");
        fields.AddComponentParameter(8, "CaptionPosition", CaptionPosition.Vertical);
        fields.AddComponentParameter(9, "ChildContent", (RenderFragment)(items =>
        {
            items.OpenComponent<DxFormLayoutItem>(10);
            items.AddComponentParameter(11, "Caption", "Supplier No");
            items.AddComponentParameter(12, "ColSpanMd", 3);
            // The form item's ChildContent is templated; the context argument is discarded and
            // BuildSerialBox is returned as a plain fragment.
            items.AddComponentParameter(13, "ChildContent", (RenderFragment<object>)(_ => BuildSerialBox));
            items.CloseComponent();

            items.OpenComponent<PosPartyFields>(21);
            // A reference cast, so PosPartyFields edits the same entity instance the page saves.
            items.AddComponentParameter(22, "Party", (PosParty)Entity);
            items.AddComponentParameter(23, "NameHint", "#the supplier's name");
            items.CloseComponent();
        }));
        fields.CloseComponent();
    }

    private void BuildSerialBox(RenderTreeBuilder box)
    {
        box.OpenComponent<DxTextBox>(14);
        box.AddComponentParameter(15, "InputId", SerialInputId);
        box.AddComponentParameter(16, "NullText", "#auto on save - or type one + Enter to open it");
        box.AddComponentParameter(17, "Text", Entity.SerialNumber);
        // Text, TextChanged and TextExpression together give two-way binding; the expression names
        // the field so validation messages attach to SerialNumber.
        box.AddComponentParameter(18, "TextChanged",
            EventCallback.Factory.Create<string>(this, value => Entity.SerialNumber = value));
        box.AddComponentParameter(19, "TextExpression", (Expression<Func<string>>)(() => Entity.SerialNumber));
        box.CloseComponent();
    }

    /// <summary>
    /// Static because the columns use only literal property names; each FieldName must match a
    /// PosSupplier property or the column shows nothing.
    /// </summary>
    private static void BuildColumns(RenderTreeBuilder columns)
    {
        columns.OpenComponent<DxGridDataColumn>(25);
        columns.AddComponentParameter(26, "VisibleIndex", 0);
        columns.AddComponentParameter(27, "FieldName", "SerialNumber");
        columns.AddComponentParameter(28, "Caption", "Supplier No");
        columns.AddComponentParameter(29, "Width", "120px");
        columns.CloseComponent();

        columns.OpenComponent<DxGridDataColumn>(31);
        columns.AddComponentParameter(32, "VisibleIndex", 1);
        columns.AddComponentParameter(33, "FieldName", "Name");
        columns.AddComponentParameter(34, "MinWidth", 180);
        columns.CloseComponent();

        columns.OpenComponent<DxGridDataColumn>(36);
        columns.AddComponentParameter(37, "VisibleIndex", 2);
        columns.AddComponentParameter(38, "FieldName", "Phone");
        columns.AddComponentParameter(39, "Width", "140px");
        columns.CloseComponent();

        columns.OpenComponent<DxGridDataColumn>(41);
        columns.AddComponentParameter(42, "VisibleIndex", 3);
        columns.AddComponentParameter(43, "FieldName", "City");
        columns.AddComponentParameter(44, "Width", "140px");
        columns.CloseComponent();

        columns.OpenComponent<DxGridDataColumn>(46);
        columns.AddComponentParameter(47, "VisibleIndex", 4);
        columns.AddComponentParameter(48, "FieldName", "Gstin");
        columns.AddComponentParameter(49, "Caption", "GSTIN");
        columns.AddComponentParameter(50, "Width", "160px");
        columns.CloseComponent();

        // The active flag and audit columns follow the indexed columns and take no parameters.
        columns.OpenComponent<ActiveColumn>(52);
        columns.CloseComponent();

        columns.OpenComponent<AuditColumns>(54);
        columns.CloseComponent();
    }

    /// <summary>
    /// Interactive rendering without prerendering.
    /// </summary>
    private sealed class InteractiveNoPrerenderAttribute : RenderModeAttribute
    {
        /// <summary>
        /// Mode returns the shared InteractiveNoPrerender render mode from RenderModes.
        /// </summary>
        public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
    }
}
