namespace Best.Mobile.Core.Controls;

/// <summary>Hosts a control's drop-down over the page rather than inside the control, so opening it
/// covers what is below instead of growing the control's own cell.</summary>
public static class HostedDropdown
{
    /// <summary>Each time the drop-down opens it is moved onto the page's root layout and placed
    /// under its owner, as wide as the owner.</summary>
    public static void Attach(View owner, View dropdown)
    {
        dropdown.HorizontalOptions = LayoutOptions.Start;
        dropdown.VerticalOptions = LayoutOptions.Start;
        dropdown.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(VisualElement.IsVisible) && dropdown.IsVisible)
                Place(owner, dropdown);
        };
    }

    private static void Place(View owner, View dropdown)
    {
        Element? at = owner;
        while (at is not null and not Page) at = at.Parent;
        if (at is not ContentPage { Content: Layout host }) return;

        if (dropdown.Parent != host)
        {
            (dropdown.Parent as Layout)?.Remove(dropdown);
            host.Add(dropdown);
            if (host is Grid grid)
            {
                Grid.SetRowSpan(dropdown, Math.Max(1, grid.RowDefinitions.Count));
                Grid.SetColumnSpan(dropdown, Math.Max(1, grid.ColumnDefinitions.Count));
            }
        }

        // The owner's place on the host: its offsets up the tree, less what scrolled away.
        double x = 0, y = 0;
        for (Element? e = owner; e is not null && e != host; e = e.Parent)
        {
            if (e is VisualElement v) { x += v.X + v.TranslationX; y += v.Y + v.TranslationY; }
            if (e.Parent is ScrollView scroll) { x -= scroll.ScrollX; y -= scroll.ScrollY; }
        }
        dropdown.WidthRequest = owner.Width > 0 ? owner.Width : -1;
        dropdown.TranslationX = x;
        dropdown.TranslationY = y + owner.Height;
    }
}
