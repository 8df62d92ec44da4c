using Microsoft.Maui.Controls;
using Microsoft.UI.Xaml.Media;

namespace Best.Mobile.Core.Controls;

public static class CheckBoxLook
{
    /// <summary>A checked box gets a white tick on the platform — the tick artwork is overridden
    /// on the live handler.</summary>
    public static CheckBox WhiteTick(this CheckBox box)
    {
        // The handler may not exist yet, or may be replaced; each new native view is repainted.
        box.HandlerChanged += (_, _) => Paint(box);
        Paint(box);
        return box;
    }

    private static void Paint(CheckBox box)
    {
        // This returns without painting until a Windows native checkbox is attached.
        if (box.Handler?.PlatformView is not Microsoft.UI.Xaml.Controls.CheckBox native) return;
        var white = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White);
        foreach (var key in new[]
        {
            "CheckBoxCheckGlyphForegroundChecked", "CheckBoxCheckGlyphForegroundCheckedPointerOver",
            "CheckBoxCheckGlyphForegroundCheckedPressed", "CheckBoxCheckGlyphForegroundCheckedDisabled",
            "CheckBoxCheckGlyphForegroundIndeterminate",
            "CheckBoxCheckGlyphForegroundIndeterminatePointerOver",
            "CheckBoxCheckGlyphForegroundIndeterminatePressed"
        })
            native.Resources[key] = white;
        // poking IsChecked re-runs the template's state and re-resolves the brushes
        var state = native.IsChecked;
        // Flipping to the opposite value forces a visual state change, so the new brushes are
        // picked up. An indeterminate box is set to null twice, so its state doesn't change.
        native.IsChecked = state.HasValue ? !state.Value : null;
        native.IsChecked = state;
    }
}
