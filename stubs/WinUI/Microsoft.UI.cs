// Stands in for the Windows App SDK (WinUI 3): the Microsoft.UI.* types and members that code reaches
// through a MAUI handler's PlatformView. MAUI on plain .NET has no WinUI platform, so no handler ever
// gives one of these views and the code's `is` tests skip them; the types still behave as written
// here: events hold their handlers, a focused control is remembered per XamlRoot, and the keyboard
// reports what this process has seen of it (no Windows keyboard, so no key is down or locked).

using System;
using System.Collections.Generic;
using Windows.System;
using Windows.UI.Core;

namespace Microsoft.UI
{
    /// <summary>Named colours, with Windows' values.</summary>
    public static class Colors
    {
        public static Windows.UI.Color Transparent => Windows.UI.Color.FromArgb(0x00, 0xFF, 0xFF, 0xFF);
        public static Windows.UI.Color White => Windows.UI.Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF);
    }
}

namespace Microsoft.UI.Input
{
    /// <summary>The keyboard's state as the current thread sees it.</summary>
    public static class InputKeyboardSource
    {
        /// <summary>No Windows keyboard feeds this process, so every key reads as up and unlocked.</summary>
        public static CoreVirtualKeyStates GetKeyStateForCurrentThread(VirtualKey virtualKey) => CoreVirtualKeyStates.None;
    }
}

namespace Microsoft.UI.Xaml
{
    public enum FocusState
    {
        Unfocused = 0,
        Pointer = 1,
        Keyboard = 2,
        Programmatic = 3,
    }

    public readonly record struct Thickness(double Left, double Top, double Right, double Bottom)
    {
        public Thickness(double uniformLength) : this(uniformLength, uniformLength, uniformLength, uniformLength) { }
    }

    public class RoutedEventArgs : EventArgs { }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    /// <summary>An event an element raises and its ancestors may hear.</summary>
    public sealed class RoutedEvent
    {
        internal RoutedEvent(string name) => Name = name;
        internal string Name { get; }
    }

    /// <summary>The tree an element is shown in; it knows which element has focus.</summary>
    public sealed class XamlRoot
    {
        internal object? Focused { get; set; }
    }

    /// <summary>Resources looked up by key, the element's own winning over the theme's.</summary>
    public class ResourceDictionary : Dictionary<object, object> { }

    public class UIElement
    {
        public static RoutedEvent KeyDownEvent { get; } = new(nameof(KeyDown));

        private readonly List<(RoutedEvent Event, object Handler, bool HandledEventsToo)> handlers = [];

        public XamlRoot? XamlRoot { get; set; }

        public event RoutedEventHandler? GotFocus;
        public event RoutedEventHandler? LostFocus;
        public event Input.KeyEventHandler? KeyDown;
        public event Input.KeyEventHandler? KeyUp;
        public event Input.KeyEventHandler? PreviewKeyDown;

        /// <summary>Adds a handler for a routed event, also for the ones already handled when asked.</summary>
        public void AddHandler(RoutedEvent routedEvent, object handler, bool handledEventsToo) =>
            handlers.Add((routedEvent ?? throw new ArgumentNullException(nameof(routedEvent)),
                handler ?? throw new ArgumentNullException(nameof(handler)), handledEventsToo));
    }

    public class FrameworkElement : UIElement
    {
        public ResourceDictionary Resources { get; } = [];

        public event RoutedEventHandler? Loaded;
    }
}

namespace Microsoft.UI.Xaml.Media
{
    public class Brush { }

    public sealed class SolidColorBrush(Windows.UI.Color color) : Brush
    {
        public Windows.UI.Color Color { get; set; } = color;
    }
}

namespace Microsoft.UI.Xaml.Input
{
    public sealed class KeyRoutedEventArgs : RoutedEventArgs
    {
        public VirtualKey Key { get; init; }
        public bool Handled { get; set; }
    }

    public delegate void KeyEventHandler(object sender, KeyRoutedEventArgs e);

    public static class FocusManager
    {
        /// <summary>The element that has focus in that tree, or null.</summary>
        public static object? GetFocusedElement(XamlRoot xamlRoot) => xamlRoot?.Focused;
    }
}

namespace Microsoft.UI.Xaml.Controls
{
    using Microsoft.UI.Xaml.Media;

    public class Control : FrameworkElement
    {
        public bool IsTabStop { get; set; } = true;
        public int TabIndex { get; set; } = int.MaxValue;
        public bool UseSystemFocusVisuals { get; set; } = true;
        public Thickness BorderThickness { get; set; }
        public Brush? Background { get; set; }
        public Brush? BorderBrush { get; set; }

        /// <summary>Takes focus in its tree; a control outside a tree, or out of the tab order, cannot.</summary>
        public bool Focus(FocusState value)
        {
            if (XamlRoot is null || !IsTabStop || value == FocusState.Unfocused)
                return false;
            XamlRoot.Focused = this;
            return true;
        }
    }

    public class TextBox : Control { }

    public class PasswordBox : Control { }

    public class ComboBox : Control
    {
        public bool IsDropDownOpen { get; set; }
    }

    public class CheckBox : Control
    {
        public bool? IsChecked { get; set; } = false;
    }
}
