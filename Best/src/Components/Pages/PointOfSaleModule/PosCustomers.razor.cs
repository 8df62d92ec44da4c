/*
 * A Blazor page for maintaining point-of-sale customers, built on the generic party page
 * specialised for PosCustomer. When Disabled is set it renders only a not-found component.
 * Otherwise it hands an EntryScreen this page, the base's validated fields, a form fragment and a
 * grid column fragment. The form binds the customer number to Entity.SerialNumber and passes the
 * same Entity to the shared party fields. The overrides at the end supply customer-specific values
 * and the customers DbSet to the base page.
 */
using Best.Controls;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;
using PointOfSale.Data;
using PointOfSale.Models;

namespace Best.Components.Pages.PointOfSaleModule;

/// <summary>
/// Access requires the "PageAccess" authorization policy; the route below is the only address this
/// page registers.
/// </summary>
[Authorize(Policy = "PageAccess")]
[Microsoft.AspNetCore.Components.Route("/point-of-sale/customers")]
[PosCustomers.NoPrerenderRenderMode]
public class PosCustomers : PosPartyPage<PosCustomer>
{
    /// <summary>
    /// Sequence numbers are literal constants so Blazor's diff can match each frame between
    /// renders; they must stay unique and must not be computed at run time.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Returning early means no form or grid is built while Disabled is true.
        if (Disabled)
        {
            __builder.OpenComponent<Best.Core.Components.Pages.NotFoundContent>(0);
            __builder.CloseComponent();
            return;
        }
        __builder.OpenComponent<Best.Core.Components.Entry.EntryScreen>(1);
        __builder.AddComponentParameter(2, "Title", "POS Customers");
        // The screen receives the page itself, which gives it access to the page's members, such
        // as Entity and Set.
        __builder.AddComponentParameter(3, "Page", this);
        __builder.AddComponentParameter(4, "ValidatedFields", PartyValidatedFields);
        __builder.AddAttribute(5, "Fields", (RenderFragment)(__builder2 =>
        {
            __builder2.OpenComponent<DxFormLayout>(6);
            __builder2.AddComponentParameter(7, "CssClass", "w-100 floating-form");
            __builder2.AddComponentParameter(8, "CaptionPosition", CaptionPosition.Vertical);
            __builder2.AddAttribute(9, "ChildContent", (RenderFragment)(__builder3 =>
            {
                __builder3.OpenComponent<DxFormLayoutItem>(10);
                __builder3.AddComponentParameter(11, "Caption", "Customer No");
                __builder3.AddComponentParameter(12, "ColSpanMd", 3);
                // The context argument of this fragment is not used; the text box binds straight
                // to Entity.
                __builder3.AddAttribute(13, "ChildContent", (RenderFragment<object>)(context => __builder4 =>
                {
                    __builder4.OpenComponent<DxTextBox>(14);
                    __builder4.AddComponentParameter(15, "InputId", SerialInputId);
                    __builder4.AddComponentParameter(16, "NullText", "#auto on save - or type one + Enter to open it");
                    __builder4.AddComponentParameter(17, "Text", Entity.SerialNumber);
                    // This callback together with the Text value forms a two-way binding: each
                    // edit is written back into Entity.SerialNumber.
                    __builder4.AddComponentParameter(18, "TextChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, __value => Entity.SerialNumber = __value));
                    // The expression identifies the bound field, which Blazor input components use
                    // to tie validation messages to it.
                    __builder4.AddComponentParameter(19, "TextExpression", (System.Linq.Expressions.Expression<System.Func<string>>)(() => Entity.SerialNumber));
                    __builder4.CloseComponent();
                }));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(20, "\r\n                ");
                __builder3.OpenComponent<PosPartyFields>(21);
                // The customer is passed upcast to PosParty, so PosPartyFields edits the shared
                // party properties on the same object.
                __builder3.AddComponentParameter(22, "Party", (PosParty)Entity);
                __builder3.AddComponentParameter(23, "NameHint", "#the dealer's or buyer's name");
                __builder3.CloseComponent();
            }));
            __builder2.CloseComponent();
        }));
        // FieldName strings must match PosCustomer property names exactly, because a mismatch is
        // not caught at compile time; VisibleIndex sets left-to-right order 0 to 4.
        __builder.AddAttribute(24, "Columns", (RenderFragment)(__builder2 =>
        {
            __builder2.OpenComponent<DxGridDataColumn>(25);
            __builder2.AddComponentParameter(26, "VisibleIndex", 0);
            __builder2.AddComponentParameter(27, "FieldName", "SerialNumber");
            __builder2.AddComponentParameter(28, "Caption", "Customer No");
            __builder2.AddComponentParameter(29, "Width", "120px");
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(30, "\r\n            ");
            __builder2.OpenComponent<DxGridDataColumn>(31);
            __builder2.AddComponentParameter(32, "VisibleIndex", 1);
            __builder2.AddComponentParameter(33, "FieldName", "Name");
            __builder2.AddComponentParameter(34, "MinWidth", 180);
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(35, "\r\n            ");
            __builder2.OpenComponent<DxGridDataColumn>(36);
            __builder2.AddComponentParameter(37, "VisibleIndex", 2);
            __builder2.AddComponentParameter(38, "FieldName", "Phone");
            __builder2.AddComponentParameter(39, "Width", "140px");
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(40, "\r\n            ");
            __builder2.OpenComponent<DxGridDataColumn>(41);
            __builder2.AddComponentParameter(42, "VisibleIndex", 3);
            __builder2.AddComponentParameter(43, "FieldName", "City");
            __builder2.AddComponentParameter(44, "Width", "140px");
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(45, "\r\n            ");
            __builder2.OpenComponent<DxGridDataColumn>(46);
            __builder2.AddComponentParameter(47, "VisibleIndex", 4);
            __builder2.AddComponentParameter(48, "FieldName", "Gstin");
            __builder2.AddComponentParameter(49, "Caption", "GSTIN");
            __builder2.AddComponentParameter(50, "Width", "160px");
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(51, "\r\n            ");
            // The Active and audit columns follow the five data columns.
            __builder2.OpenComponent<ActiveColumn>(52);
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(53, "\r\n            ");
            __builder2.OpenComponent<AuditColumns>(54);
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
    }

    /// <summary>
    /// Customer-specific values the generic base page reads through these overrides; other party
    /// pages supply their own.
    /// </summary>
    protected override string SequenceKey => "PosCustomer";
    protected override string SerialPrefix => "PC";
    protected override string EntityLabel => "customer";

    /// <summary>
    /// Picks the customers table from the supplied context; the context is passed in, not stored by
    /// this page.
    /// </summary>
    protected override Microsoft.EntityFrameworkCore.DbSet<PosCustomer> Set(PointOfSaleDbContext context) => context.Customers;

    /// <summary>
    /// A private attribute type lets this page declare its render mode as a class attribute, as
    /// done above.
    /// </summary>
    private sealed class NoPrerenderRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => Best.Core.Components.RenderModes.InteractiveNoPrerender;
    }
}
