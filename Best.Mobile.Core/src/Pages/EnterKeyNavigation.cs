using System.Linq;

using Best.Mobile.Core.Controls;

using Microsoft.Maui.Controls;

namespace Best.Mobile.Core.Pages;

/// <summary>
/// Page-wide keyboard navigation for data-entry screens. Pressing Enter
/// advances input focus to the next editable field in document order across
/// the whole page, and from the last field focuses the given final view.
/// </summary>
public static class EnterKeyNavigation
{
    public static void Attach(Element root, View last)
    {
        foreach (var c in Descendants(root).OfType<View>().Where(v => IsField(v) && !IsSerialKey(v)))
            Wire(c, root, last);

        // Fields added after attaching are wired too; the added view itself is checked along with
        // its descendants.
        root.DescendantAdded += (_, e) =>
        {
            if (e.Element is not View added)
                return;
            foreach (var c in Descendants(added).Prepend(added).OfType<View>().Where(v => IsField(v) && !IsSerialKey(v)))
                Wire(c, root, last);
        };
    }

    /// <summary>
    /// CheckBox counts as a field although it takes no text.
    /// </summary>
    private static bool IsField(View view) =>
        (view is Entry or Editor or Picker or DatePicker or CheckBox) && !InsideDateBoxPicker(view);

    /// <summary>
    /// The serial-key box is kept out of the Enter cycle entirely.
    /// </summary>
    private static bool IsSerialKey(View view) => view.AutomationId == "best-serial-key";

    /// <summary>
    /// A date picker inside a <see cref="DateBox"/> is not a field of its own;
    /// the DateBox wrapper is the page field.
    /// </summary>
    private static bool InsideDateBoxPicker(View view)
    {
        if (view is not DatePicker)
            return false;

        for (Element? p = view.Parent; p is not null; p = p.Parent)
            if (p is DateBox)
                return true;

        return false;
    }

    /// <summary>
    /// Hooks the platform key event of the view's native control, and hooks it
    /// again whenever the view's handler changes.
    /// </summary>
    private static void Wire(View view, Element root, View last)
    {
        static void Hook(View view, Element root, View last)
        {
            if (view.Handler?.PlatformView is not Microsoft.UI.Xaml.UIElement element)
                return;

            // The table is keyed by the native control, so a view whose handler changes back to an
            // already hooked control, or a field wired twice through DescendantAdded, never gets a
            // second PreviewKeyDown handler. Weak keys let discarded controls be collected.
            if (Wired.TryGetValue(element, out _))
                return;

            Wired.Add(element, Marker);
            element.PreviewKeyDown += (_, e) => OnKey(view, element, e, root, last);
        }

        // A new handler brings a new native control without the key hook, so each handler change
        // hooks again.
        view.HandlerChanged += (_, _) => Hook(view, root, last);
        Hook(view, root, last);
    }

    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Microsoft.UI.Xaml.UIElement, object> Wired = new();
    private static readonly object Marker = new();

    private static void OnKey(View view, Microsoft.UI.Xaml.UIElement element, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e, Element root, View last)
    {
        if (e.Key != Windows.System.VirtualKey.Enter)
            return;

        // Multiline fields keep Shift+Enter for newlines.
        if (view is Editor && IsShiftDown())
            return;

        // An open dropdown owns Enter.
        if (element is Microsoft.UI.Xaml.Controls.ComboBox { IsDropDownOpen: true })
            return;

        // When the field belongs to a typeahead box, commit its typed text
        // before focus moves.
        for (Element? p = view.Parent; p is not null; p = p.Parent)
        {
            if (p is TypeaheadComboBox typeahead)
            {
                typeahead.CommitTyped();
                break;
            }
        }

        // Marking Enter handled keeps the native control from also acting on it, for example
        // inserting a newline in an Editor.
        e.Handled = true;
        MoveNext(view, root, last);
    }

    private static bool IsShiftDown() =>
        Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Shift)
            .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);

    private static void MoveNext(View current, Element root, View last)
    {
        // The list is rebuilt on every Enter, so fields hidden, disabled or made read-only since
        // attaching are skipped.
        var fields = Descendants(root)
            .OfType<View>()
            .Where(v => IsField(v) && !IsSerialKey(v) && IsAvailable(v))
            .ToList();

        var index = fields.IndexOf(current);
        // A field not in the list, such as one that just became unavailable, also jumps to the
        // final view, as does the last field.
        View next = index >= 0 && index + 1 < fields.Count ? fields[index + 1] : last;

        // Focus moves on a later dispatch rather than inside the key handler that is still
        // running.
        current.Dispatcher.Dispatch(() =>
        {
            next.Focus();

            // Select the whole text of a non-empty entry.
            if (next is Entry { Text.Length: > 0 } entry)
            {
                entry.CursorPosition = 0;
                entry.SelectionLength = entry.Text.Length;
            }
        });
    }

    /// <summary>
    /// A field counts only when it can take input and neither it nor any
    /// ancestor is hidden.
    /// </summary>
    private static bool IsAvailable(View view)
    {
        if ((view is Entry { IsReadOnly: true }) || (view is Editor { IsReadOnly: true }))
            return false;

        if (!view.IsEnabled)
            return false;

        // The walk starts at the view itself, so a hidden field or any hidden ancestor excludes
        // it.
        for (Element? el = view; el is not null; el = el.Parent)
        {
            if (el is VisualElement visual && !visual.IsVisible)
                return false;
        }

        return true;
    }

    private static System.Collections.Generic.IEnumerable<IVisualTreeElement> Descendants(Element? root)
    {
        if (root is not IVisualTreeElement vte)
            yield break;

        foreach (var child in vte.GetVisualChildren())
        {
            // Depth-first pre-order: a parent comes before its children, giving document order.
            yield return child;

            if (child is Element child_)
            {
                foreach (var descendant in Descendants(child_))
                    yield return descendant;
            }
        }
    }
}
