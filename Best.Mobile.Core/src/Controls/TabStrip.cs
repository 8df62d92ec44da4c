/*
 * Keeps each tab's caption, underline and content in one list, and a tab's place in that list is
 * its number. Add appends a tab and selects the first one added. Select restyles every caption,
 * swaps the body content and raises SelectionChanged. Next steps through the tabs and wraps at
 * either end.
 */
using Microsoft.Maui.Controls;

namespace Best.Mobile.Core.Controls;

/// <summary>Tab captions with an underline on the selected tab; the selected tab's content
/// shows below them.</summary>
public sealed class TabStrip : ContentView
{
    public event EventHandler? SelectionChanged;
    private readonly HorizontalStackLayout captions;
    private readonly ContentView body;
    private readonly List<(Label Caption, BoxView Underline, View Content)> tabs = new();

    /// <summary>
    /// The value -1 means no tab exists yet; Add checks it to auto-select the first tab.
    /// </summary>
    public int Selected { get; private set; } = -1;

    /// <summary>The captions in a row, the selected tab's content under them.</summary>
    public TabStrip()
    {
        captions = new HorizontalStackLayout { Spacing = 0 };
        body = new ContentView();
        Content = new VerticalStackLayout { Spacing = 0, Children = { captions, body } };
    }

    public TabStrip Add(string caption, View content)
    {
        Label label = new Label { Text = caption, FontSize = 14, Padding = new Thickness(14, 8, 14, 6), TextColor = BestTheme.TextMuted };
        BoxView underline = new BoxView { HeightRequest = 2, Color = Colors.Transparent };
        VerticalStackLayout tab = new VerticalStackLayout { Spacing = 0, Children = { label, underline } };
        // Captured by the tap and hover lambdas; it equals the tab's position once the tabs.Add
        // below runs.
        int index = tabs.Count;
        tab.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => Select(index)) });
        // Hover tint on tabs that are not selected.
        PointerGestureRecognizer hover = new PointerGestureRecognizer();
        // The selected tab is skipped so that leaving it does not reset its Primary colour to
        // muted.
        hover.PointerEntered += (_, _) => { if (Selected != index) label.TextColor = BestTheme.Primary; };
        hover.PointerExited += (_, _) => { if (Selected != index) label.TextColor = BestTheme.TextMuted; };
        tab.GestureRecognizers.Add(hover);
        captions.Add(tab);
        tabs.Add((label, underline, content));
        // This runs after tabs.Add, so index 0 is already in range for Select.
        if (Selected < 0)
            Select(0);
        return this;
    }

    public void Select(int index)
    {
        // Re-selecting the current tab returns early, so it raises no SelectionChanged.
        if (index < 0 || index >= tabs.Count || index == Selected)
            return;
        Selected = index;
        for (int i = 0; i < tabs.Count; i++)
        {
            bool on = i == index;
            tabs[i].Caption.TextColor = on ? BestTheme.Primary : BestTheme.TextMuted;
            tabs[i].Caption.FontAttributes = on ? FontAttributes.Bold : FontAttributes.None;
            tabs[i].Underline.Color = on ? BestTheme.Primary : Colors.Transparent;
        }
        body.Content = tabs[index].Content;
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Next(int by = 1)
    {
        if (tabs.Count > 0)
            Select(((Selected + by) % tabs.Count + tabs.Count) % tabs.Count);
    }
}
