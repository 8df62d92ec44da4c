/*
 * Splits the height between two views in a three-row grid: the top and bottom rows take star
 * heights topShare and 1 - topShare, with an auto-height bar between them. Dragging the bar
 * updates topShare, and tapping an arrow flips a collapse flag. Both paths then call Apply, which
 * rewrites the two star rows and the panes' visibility from those three fields.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;

namespace Best.Mobile.Core.Controls;

/// <summary>Two panes with a draggable bar between them: dragging moves height from one pane
/// to the other. The arrows on the bar collapse either pane completely; the arrows or
/// <see cref="Restore"/> bring it back.</summary>
public sealed class SplitPane : ContentView
{
    private readonly Grid layout;
    private double topShare;
    private double dragStart;
    private bool topCollapsed, bottomCollapsed;
    /// <summary>
    /// Lower bound for topShare; the upper bound 0.88 is 1 - MinPane, so neither pane drops below
    /// 12% of the star height.
    /// </summary>
    private const double MinPane = 0.12;

    public SplitPane(View top, View bottom, double topShare = 0.55)
    {
        Top = top;
        Bottom = bottom;
        // For example, a requested share of 0.95 becomes 0.88.
        this.topShare = Math.Clamp(topShare, MinPane, 0.88);
        layout = new Grid();
        layout.RowDefinitions.Add(new RowDefinition(new GridLength(this.topShare, GridUnitType.Star)));
        layout.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        layout.RowDefinitions.Add(new RowDefinition(new GridLength(1 - this.topShare, GridUnitType.Star)));
        layout.Add(top, 0, 0);
        layout.Add(BuildBar(), 0, 1);
        layout.Add(bottom, 0, 2);
        Content = layout;
    }

    public View Top { get; }
    public View Bottom { get; }

    /// <summary>Both panes back to their shares (after a collapse).</summary>
    public void Restore()
    {
        topCollapsed = bottomCollapsed = false;
        Apply();
    }

    private View BuildBar()
    {
        // Each arrow toggles its own flag and clears the other one, so both panes are never
        // collapsed together. A second tap on the same arrow brings the pane back.
        Label up = Arrow("▲", "Hide the form - the list takes the screen", () => { topCollapsed = !topCollapsed; bottomCollapsed = false; Apply(); });
        Label down = Arrow("▼", "Hide the list - the form takes the screen", () => { bottomCollapsed = !bottomCollapsed; topCollapsed = false; Apply(); });
        BoxView handle = new BoxView { WidthRequest = 46, HeightRequest = 4, Color = BestTheme.CardBorder, CornerRadius = 2, VerticalOptions = LayoutOptions.Center };
        Border bar = new Border
        {
            BackgroundColor = Color.FromArgb("#F1F3F5"), StrokeThickness = 0, HeightRequest = 22,
            Content = new HorizontalStackLayout { Spacing = 14, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center,
                Children = { up, handle, down } },
        };
        PanGestureRecognizer pan = new PanGestureRecognizer();
        pan.PanUpdated += (_, e) =>
        {
            switch (e.StatusType)
            {
                // The share at drag start is kept because TotalY is the distance from the start of
                // the gesture, not a step since the last event.
                case GestureStatus.Started: dragStart = topShare; break;
                case GestureStatus.Running:
                    // Before the first layout the height is 0, and dividing by it would give an
                    // infinite or NaN share.
                    if (layout.Height > 0)
                    {
                        topCollapsed = bottomCollapsed = false;
                        // With dragStart 0.55, a layout 800 high and TotalY +80, the share becomes
                        // 0.55 + 0.1 = 0.65, so dragging down grows the top pane.
                        topShare = Math.Clamp(dragStart + e.TotalY / layout.Height, MinPane, 0.88);
                        Apply();
                    }
                    break;
            }
        };
        bar.GestureRecognizers.Add(pan);
        return bar;
    }

    private static Label Arrow(string glyph, string tip, Action tap)
    {
        Label arrow = new Label { Text = glyph, FontSize = 11, TextColor = BestTheme.Primary, VerticalOptions = LayoutOptions.Center, Padding = new Thickness(4, 0) };
        ToolTipProperties.SetText(arrow, tip);
        arrow.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(tap) });
        return arrow;
    }

    private void Apply()
    {
        // A collapsed row gets an absolute height of 0, so its share no longer counts. The other
        // row then takes star weight 1, which is the whole remaining height.
        layout.RowDefinitions[0].Height = topCollapsed
            ? new GridLength(0)
            : new GridLength(bottomCollapsed ? 1 : topShare, GridUnitType.Star);
        layout.RowDefinitions[2].Height = bottomCollapsed
            ? new GridLength(0)
            : new GridLength(topCollapsed ? 1 : 1 - topShare, GridUnitType.Star);
        Top.IsVisible = !topCollapsed;
        Bottom.IsVisible = !bottomCollapsed;
    }
}
