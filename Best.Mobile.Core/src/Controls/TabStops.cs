using Microsoft.Maui.Controls;
using MicrosoftUi = Microsoft.UI.Xaml.Controls;

namespace Best.Mobile.Core.Controls;

/// <summary>Keyboard tab order for hand-assembled forms, set on the native control behind a
/// view. The native control exists only once the view has a handler, so the setting is
/// applied again whenever the handler changes.</summary>
public static class TabStops
{
    /// <summary>Adds the element to the tab stops at this position.</summary>
    public static T Order<T>(this T view, int index) where T : View =>
        Apply(view, control => { control.IsTabStop = true; control.TabIndex = index; });

    /// <summary>Removes the element from the tab order.</summary>
    public static T NoTabStop<T>(this T view) where T : View =>
        Apply(view, control => control.IsTabStop = false);

    private static T Apply<T>(T view, Action<MicrosoftUi.Control> set) where T : View
    {
        static void Set(T view, Action<MicrosoftUi.Control> set)
        {
            // Before a handler exists, or where the native view is not a WinUI Control, nothing is
            // set.
            if (view.Handler?.PlatformView is MicrosoftUi.Control control)
                set(control);
        }
        // The native control is replaced whenever the handler changes, so the setting is applied
        // to each new one. Each call adds another handler; calling twice on one view keeps both
        // actions running.
        view.HandlerChanged += (_, _) => Set(view, set);
        Set(view, set);
        return view;
    }
}
