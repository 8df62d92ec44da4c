#nullable enable
using Microsoft.Maui.Layouts;
using Best.Mobile.Core.Model;

namespace Best.Mobile.Core.Controls;

/// <summary>
/// A form of fields on a twelve-column grid that sit next to one another while they have
/// the width and wrap onto the next row when they do not. The fields are arranged again
/// only when the width really changes.
///
/// <see cref="SpanFor"/> decides how many columns a field is given; <see cref="Fit"/> applies
/// the same twelve-column proportions to a FlexLayout's children.
/// </summary>
public sealed class FluidForm : ContentView
{
    /// <summary>
    /// Also the width passed to FormSpans.SpanFor for every field, so changing it shifts where
    /// every form wraps.
    /// </summary>
    public const double MinFieldWidth = 220;   // a field cannot be narrower than this
    readonly Grid grid;
    readonly List<(View view, int span)> items;
    double lastWidth;

    public FluidForm()
    {
        grid = new() { ColumnSpacing = 12, RowSpacing = 8, Padding = new(14, 8, 14, 4) };
        items = [];
        // Cannot equal any real width, so the next Arrange always lays the fields out.
        lastWidth = -1;

        // Twelve columns, every time.
        for (var c = 0; c < 12; c++)
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        Content = grid;
        SizeChanged += (_, _) => Arrange();
    }

    /// Add a field that takes up to <paramref name="span"/> of the twelve columns.
    public FluidForm Add(View view, int span)
    {
        view.Margin = 0;
        items.Add((view, Math.Clamp(span, 1, 12)));
        // Forces a full relayout even at an unchanged width, so the new field is placed.
        lastWidth = -1;
        Arrange();
        return this;
    }

    /// A section header that spans the full width.
    /// FontFamily is not set, so the platform's own font is used.
    public FluidForm AddSection(string text) => Add(new Label
    {
        Text = text, FontSize = 15, FontAttributes = FontAttributes.Bold,
        TextColor = BestTheme.Primary, Margin = new(0, 10, 0, 0),
    }, 12);

    void Arrange()
    {
        // The grid's inner width. Before the view is measured each field
        // takes its own span; it is arranged again when the width is known.
        double width = Width > 0 ? Width - grid.Padding.HorizontalThickness : 0;
        // Changes of under a pixel are ignored, so the fields are not rebuilt on every small
        // resize.
        if (Math.Abs(width - lastWidth) < 1) return; // nothing it can see has changed
        lastWidth = width;
        grid.Clear();
        grid.RowDefinitions.Clear();
        int row = 0, col = 0;
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        foreach (var (view, span) in items)
        {
            // While the width is unknown (0) the intended span is used as is.
            int band = width > 0 ? SpanFor(width, span) : span;
            // A field that would pass column 12 starts a new Auto row at column 0; the rest of the
            // row stays empty.
            if (col + band > 12) { row++; col = 0; grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto)); }
            grid.Add(view, col, row);
            Grid.SetColumnSpan(view, band);
            col += band;
        }
    }

    /// <summary>How many of the twelve columns a field of an intended span would
    /// truly be given. Delegates to <see cref="FormSpans.SpanFor"/> with the minimum field width —
    /// the one place the rule is decided.</summary>
    public static int SpanFor(double inner, int span) => FormSpans.SpanFor(inner, span, MinFieldWidth);

    /// Give a FlexLayout's child a width of that many twelfths of the layout's inner
    /// width, less the child's margin. The width is floored to a whole pixel and
    /// kept 2 short, so the rounding does not add up across a row and wrap its last item.
    public static void Fit(FlexLayout flex, View view, int span)
    {
        // For example, an inner width of 600, span 4 and margin 0 give floor(200) - 2 = 198.
        double width = Math.Floor((flex.Width - flex.Padding.HorizontalThickness)
                                  * span / 12d - view.Margin.HorizontalThickness) - 2;
        // Before the layout is measured its width is not positive, so the child is left as it was.
        if (width <= 0) return;
        view.WidthRequest = width;
        // With no shrink and an auto basis, the FlexLayout uses the WidthRequest as the child's
        // width.
        FlexLayout.SetShrink(view, 0);
        FlexLayout.SetBasis(view, FlexBasis.Auto);
    }
}
