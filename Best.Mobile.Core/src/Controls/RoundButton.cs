using Microsoft.Maui.Controls.Shapes;
using Path = Microsoft.Maui.Controls.Shapes.Path;

namespace Best.Mobile.Core.Controls;

/// A round, glyph-only control.
public sealed class RoundButton : ContentView
{
    // The header glyphs, from Segoe Fluent Icons/MDL2 Assets.
    /// The plus - create something new.
    public const string Add = "\uE710";
    /// The magnifier - to search for something.
    public const string Search = "\uE721";
    /// The bell - notifications, with a count of how many are waiting.
    public const string Bell = "\uEA8F";
    /// The question mark - help.
    public const string Help = "\uE897";
    /// The sparkle - AI assistance, drawn as a path rather than a font glyph.
    public const string Sparkle = "ai-stars";
    /// The up arrow - back to the top.
    public const string Up = "\uE74A";

    readonly Border circle;
    readonly View glyph;
    readonly Border badge;
    readonly Label badgeText;
    readonly bool primary;
    public RoundButton(string icon, string tooltip,
        Func<Task> onClick, bool primary = false, double size = 36)
    {
        this.primary = primary;
        // Off Windows the icon font is not there to draw the bell, so it is drawn as a path.
        bool noFluent = icon == "\uEA8F" && DeviceInfo.Platform != DevicePlatform.WinUI;
        if (noFluent)
            // Scaled into the control by Aspect.Uniform, so no font-size assumption is needed.
            glyph = new Path
            {
                Data = (Geometry)new PathGeometryConverter()
                    .ConvertFromInvariantString("M12 2 C11.2 2 10.5 2.7 10.5 3.5 V4.2 C7.9 4.9 6 7.2 6 10 V15 L4 17 V18 H20 V17 L18 15 V10 C18 7.2 16.1 4.9 13.5 4.2 V3.5 C13.5 2.7 12.8 2 12 2 Z M10 19.5 C10 20.6 10.9 21.5 12 21.5 C13.1 21.5 14 20.6 14 19.5 Z")!,
                Fill = primary ? Colors.White : BestTheme.Primary,
                WidthRequest = size * .5, HeightRequest = size * .5,
                Aspect = Stretch.Uniform,
                HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center,
            };
        else if (icon == Sparkle)
            // A large star plus two smaller ones, in a 24-unit icon space
            // scaled into the round button by Aspect.
            glyph = new Path
            {
                Data = (Geometry)new PathGeometryConverter()
                    .ConvertFromInvariantString("M10 3 L11.9 8.1 L17 10 L11.9 11.9 L10 17 L8.1 11.9 L3 10 L8.1 8.1 Z M18 13 L18.9 15.1 L21 16 L18.9 16.9 L18 19 L17.1 16.9 L15 16 L17.1 15.1 Z M18 3 L18.6 4.4 L20 5 L18.6 5.6 L18 7 L17.4 5.6 L16 5 L17.4 4.4 Z")!,
                Fill = primary ? Colors.White : BestTheme.Primary,
                WidthRequest = size * .55, HeightRequest = size * .55,
                Aspect = Stretch.Uniform,
                HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center,
            };
        else
            glyph = new Label
            {
                Text = icon, FontFamily = IconFont, FontSize = size * .45,
                TextColor = primary ? Colors.White : BestTheme.Primary,
                HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center,
            };
        // A corner radius of half the size makes the square border a full circle.
        circle = new()
        {
            WidthRequest = size, HeightRequest = size,
            // A primary button is already a filled circle and needs no outline.
            StrokeThickness = primary ? 0 : 1,
            Stroke = BestTheme.CardBorder,
            BackgroundColor = primary ? BestTheme.Primary : Colors.White,
            StrokeShape = new RoundRectangle { CornerRadius = size / 2 },
            Shadow = primary ? new Shadow { Brush = Colors.Black, Opacity = .25f, Radius = 8, Offset = new(0, 2) } : null,
            Content = glyph,
        };
        badgeText = new() { FontSize = 10, FontAttributes = FontAttributes.Bold,
            TextColor = Colors.White, HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center };
        badge = new()
        {
            IsVisible = false, BackgroundColor = BestTheme.Danger, StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 8 },
            HeightRequest = 16, MinimumWidthRequest = 16, Padding = new(4, 0),
            HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.Start,
            Margin = new(0, -4, -4, 0),
            InputTransparent = true,
            Content = badgeText,
        };
        ToolTipProperties.SetText(this, tooltip);
        // The accessible description, which the glyph alone does not have.
        SemanticProperties.SetDescription(this, tooltip);
        Content = new Grid { Children = { circle, badge } };
        // Each tap starts onClick again without waiting for an earlier call to finish.
        GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () => await onClick()) });

        var pointer = new PointerGestureRecognizer();
        // The hover colours must match the resting colours set on the circle, or leaving the
        // pointer leaves a different fill.
        pointer.PointerEntered += (_, _) => circle.BackgroundColor = primary ? BestTheme.PrimaryDark : BestTheme.PrimaryLight;
        pointer.PointerExited += (_, _) => circle.BackgroundColor = primary ? BestTheme.Primary : Colors.White;
        GestureRecognizers.Add(pointer);
    }

    /// Segoe Fluent Icons only exists on Windows 11; older Windows
    /// falls back to Segoe MDL2 Assets.
    public static string IconFont
    {
        get
        {
            // Build 22000 is the first Windows 11 build; other platforms also get the Fluent name,
            // though their glyphs only show if that font is present.
            if (DeviceInfo.Platform != DevicePlatform.WinUI || DeviceInfo.Version.Build >= 22000)
                return "Segoe Fluent Icons";
            return "Segoe MDL2 Assets";
        }
    }

    public void SetBadge(int count)
    {
        // Zero or negative counts hide the badge; their text is still set but not visible.
        badge.IsVisible = count > 0;
        // Capped so a large count still fits the 16-unit badge, for example 150 shows as "99+".
        badgeText.Text = count > 99 ? "99+" : count.ToString();
    }
}
