/*
 * Shows a confirmation popup built on DxPopup: the body shows ChildContent if set, otherwise Text
 * in a paragraph, and the footer holds an optional cancel button followed by a confirm button.
 * Visibility is two-way: Visible goes into the popup, and any close the popup makes itself, such
 * as pressing Escape, comes back through VisibleChanged. Confirming only raises OnConfirm and
 * never hides the dialog, so the host must set Visible to false itself. Cancelling raises OnCancel
 * when the host supplies one, and otherwise raises VisibleChanged(false) so that a bound Visible
 * closes the popup.
 */
using System.Threading.Tasks;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Best.Controls;

public class ConfirmDialog : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<DxPopup>(0);
        __builder.AddComponentParameter(1, "Visible", Visible);
        // Passing the host's callback to the popup is what lets an Escape close (or an outside
        // click, if enabled) reach the host's bound Visible value.
        __builder.AddComponentParameter(2, "VisibleChanged", EventCallback.Factory.Create<bool>(this, VisibleChanged));
        __builder.AddComponentParameter(3, "HeaderText", HeaderText);
        __builder.AddComponentParameter(4, "Width", Width);
        __builder.AddComponentParameter(5, "ShowFooter", true);
        __builder.AddComponentParameter(6, "CloseOnEscape", CloseOnEscape);
        __builder.AddComponentParameter(7, "CloseOnOutsideClick", CloseOnOutsideClick);
        // With CssClass null or empty the concatenation gives "confirm-dialog " and TrimEnd drops
        // the trailing space, so the result is just "confirm-dialog"; with "wide" it gives
        // "confirm-dialog wide".
        __builder.AddComponentParameter(8, "CssClass", ("confirm-dialog " + CssClass).TrimEnd());
        __builder.AddAttribute(9, "BodyContentTemplate", (RenderFragment<IPopupElementInfo>)(context => __builder2 =>
        {
            // The body is built only while Visible is true, so ChildContent is not rendered while
            // the dialog is hidden.
            if (Visible)
            {
                // ChildContent takes precedence; Text and its paragraph styling are used only when
                // no ChildContent is given.
                if (ChildContent != null)
                {
                    __builder2.AddContent(10, ChildContent);
                }
                else
                {
                    __builder2.OpenElement(11, "p");
                    __builder2.AddAttribute(12, "class", "confirm-dialog-text mb-0");
                    __builder2.AddContent(13, Text);
                    __builder2.CloseElement();
                }
            }
        }));
        __builder.AddAttribute(14, "FooterContentTemplate", (RenderFragment<IPopupElementInfo>)(context => __builder2 =>
        {
            // With ShowCancel false the footer holds only the confirm button, and CancelAsync can
            // then be reached only through whatever closes the popup itself.
            if (ShowCancel)
            {
                __builder2.OpenComponent<DxButton>(15);
                __builder2.AddComponentParameter(16, "Text", CancelText);
                __builder2.AddComponentParameter(17, "CssClass", ("confirm-dialog-cancel " + CancelCssClass).TrimEnd());
                __builder2.AddComponentParameter(18, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, CancelAsync));
                __builder2.AddComponentParameter(19, "RenderStyle", ButtonRenderStyle.Secondary);
                __builder2.CloseComponent();
            }

            __builder2.OpenComponent<DxButton>(20);
            __builder2.AddComponentParameter(21, "Text", ConfirmText);
            __builder2.AddComponentParameter(22, "CssClass", ("confirm-dialog-ok " + ConfirmCssClass).TrimEnd());
            __builder2.AddComponentParameter(23, "data-vk-primary", "true");
            __builder2.AddComponentParameter(24, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmAsync));
            // Both conditions must hold: ConfirmEnabled true with Busy true still disables the
            // button, which blocks repeat clicks while the host is working.
            __builder2.AddComponentParameter(25, "Enabled", ConfirmEnabled && !Busy);
            // An explicit ConfirmRenderStyle wins; otherwise Danger picks Danger, and the default
            // is Primary.
            __builder2.AddComponentParameter(26, "RenderStyle", ConfirmRenderStyle ?? (Danger ? ButtonRenderStyle.Danger : ButtonRenderStyle.Primary));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
    }

    /// <summary>G&#xF6;r&#xFC;n&#xFC;rl&#xFC;k (iki y&#xF6;nl&#xFC; ba&#x11F;l&#x131;).</summary>
    [Parameter] public bool Visible { get; set; }
    /// <summary>
    /// Shared by the popup's own closing and by the cancel fallback in CancelAsync.
    /// </summary>
    [Parameter] public EventCallback<bool> VisibleChanged { get; set; }
    /// <summary>Pencere ba&#x15F;l&#x131;&#x11F;&#x131;.</summary>
    [Parameter] public string HeaderText { get; set; }
    /// <summary>G&#xF6;vde metni (kendi CSS s&#x131;n&#x131;f&#x131;yla).</summary>
    [Parameter] public string Text { get; set; }
    /// <summary>Varsa <see cref="Text"/> yerine g&#xF6;vde i&#xE7;eri&#x11F;i.</summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }
    /// <summary>
    /// Only affects the confirm button's style, and only when ConfirmRenderStyle is null.
    /// </summary>
    [Parameter] public bool Danger { get; set; }
    /// <summary>Onay buton metni.</summary>
    [Parameter] public string ConfirmText { get; set; } = "OK";
    /// <summary>Vazge&#xE7; buton metni.</summary>
    [Parameter] public string CancelText { get; set; } = "Cancel";
    /// <summary>false ise onay butonu tek ba&#x15F;&#x131;na.</summary>
    [Parameter] public bool ShowCancel { get; set; } = true;
    [Parameter] public string Width { get; set; } = "420px";
    /// <summary>Onay butonunun stilini elle ver (verilmezse <see cref="Danger"/> belirler).</summary>
    [Parameter] public ButtonRenderStyle? ConfirmRenderStyle { get; set; }
    /// <summary>Onay beklenirken devre d&#x131;&#x15F;&#x131;.</summary>
    [Parameter] public bool Busy { get; set; }
    /// <summary>Ko&#x15F;ul s&#x131;rekli uygun de&#x11F;ilse onay butonunu peinen devre d&#x131;&#x15F;&#x131; b&#x131;rak&#x131;r (<see cref="Busy"/>'den ba&#x11F;&#x131;ms&#x131;z).</summary>
    [Parameter] public bool ConfirmEnabled { get; set; } = true;
    /// <summary>
    /// Raised by the confirm button; the dialog stays open afterwards unless the host changes
    /// Visible.
    /// </summary>
    [Parameter] public EventCallback OnConfirm { get; set; }
    /// <summary>Verilmezse <see cref="VisibleChanged"/>(false) &#xE7;a&#x11F;r&#x131;l&#x131;r.</summary>
    [Parameter] public EventCallback OnCancel { get; set; }
    [Parameter] public bool CloseOnEscape { get; set; } = true;
    /// <summary>
    /// Defaults to false, so clicking outside leaves the dialog open unless the host opts in;
    /// Escape closes it by default.
    /// </summary>
    [Parameter] public bool CloseOnOutsideClick { get; set; }
    /// <summary>D&#x131;&#x15F; kabuk i&#xE7;in.</summary>
    [Parameter] public string CssClass { get; set; }
    /// <summary>Onay butonu i&#xE7;in.</summary>
    [Parameter] public string ConfirmCssClass { get; set; }
    /// <summary>Vazge&#xE7; butonu i&#xE7;in.</summary>
    [Parameter] public string CancelCssClass { get; set; }

    /// <summary>
    /// Invokes OnConfirm directly; if no handler is bound, EventCallback invocation completes
    /// without doing anything.
    /// </summary>
    private Task ConfirmAsync() => OnConfirm.InvokeAsync();

    /// <summary>
    /// A bound OnCancel fully replaces the default close, so that handler must hide the dialog
    /// itself if that is wanted.
    /// </summary>
    private async Task CancelAsync()
    {
        if (OnCancel.HasDelegate)
        {
            await OnCancel.InvokeAsync();
        }
        else
        {
            await VisibleChanged.InvokeAsync(false);
        }
    }
}
