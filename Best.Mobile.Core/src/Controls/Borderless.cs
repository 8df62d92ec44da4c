using Microsoft.Maui.Handlers;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Best.Mobile.Core.Controls;

public static class Borderless
{
    /// <summary>a no-op — kept so call sites that say it still compile; every field everywhere
    /// already claims the border, nothing to mark.</summary>
    public static T NoInnerBorder<T>(this T view) where T : Microsoft.Maui.Controls.View => view;

    /// <summary>Strip the native Entry/Editor edge everywhere, once, from shell startup:
    /// append to every Entry and Editor handler's mapping.</summary>
    public static void ApplyEverywhere()
    {
        // Appended mappings run after the handler's own border mapping, so the strip wins on each
        // mapped update. Both handlers use the same key.
        EntryHandler.Mapper.AppendToMapping("BestOneEdge", (handler, _) => { if (handler.PlatformView is TextBox box) Strip(box); });
        EditorHandler.Mapper.AppendToMapping("BestOneEdge", (handler, _) => { if (handler.PlatformView is TextBox box) Strip(box); });
    }

    // The theme resources the text box draws its border and background from, cleared to transparent.
    private static readonly string[] ClearKeys =
    [
        "TextControlBackground", "TextControlBackgroundPointerOver",
        "TextControlBackgroundFocused", "TextControlBackgroundDisabled",
        "TextControlBorderBrush", "TextControlBorderBrushPointerOver",
        "TextControlBorderBrushFocused", "TextControlBorderBrushDisabled",
        "TextControlElevationBorderBrush", "TextControlElevationBorderFocusedBrush",
    ];

    private static void Strip(TextBox box)
    {
        var none = new Microsoft.UI.Xaml.Thickness(0);
        var clear = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent);
        // These are set in the box's own Resources, so they win over the app theme for this box
        // alone.
        box.Resources["TextControlBorderThemeThickness"] = none;
        box.Resources["TextControlBorderThemeThicknessFocused"] = none;
        foreach (var key in ClearKeys)
            box.Resources[key] = clear;
        // The direct properties are set as well as the theme keys, because the template's own
        // values can win over the keys.
        box.BorderThickness = none;
        box.Background = clear;
        // the template sets the border on load — re-assert there
        box.Loaded += (_, _) => { box.BorderThickness = none; box.BorderBrush = clear; };
    }
}
