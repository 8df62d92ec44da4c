/*
 * Keeps the product's colours, one caption font size and a shared card style as statics, so every
 * page reads the same values. The card style is built from CardBackground and CardBorder, so
 * changing those fields changes every card too.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls.Shapes;

namespace Best.Mobile.Core;

/// <summary>The product's colours, shared so the pages agree.</summary>
public static class BestTheme
{
	/// <summary>The theme's card, as a style for a Border.</summary>
	public static Style CardStyle => card ??= new Style(typeof(Border))
	{
		Setters =
		{
			new Setter { Property = VisualElement.BackgroundColorProperty, Value = CardBackground },
			new Setter { Property = Border.StrokeProperty, Value = CardBorder },
			new Setter { Property = Border.StrokeThicknessProperty, Value = 1d },
			new Setter { Property = Border.StrokeShapeProperty, Value = new RoundRectangle { CornerRadius = 6 } },
			new Setter { Property = Border.PaddingProperty, Value = new Thickness(14) },
		},
	};

	/// <summary>
	/// Backs CardStyle. The first read builds the Style and stores it here, and every later read
	/// returns that same instance, so all Borders given the style share one object. The colour
	/// fields it uses are already set by then, since static initializers run before any static
	/// member is read. The setters give a one-unit stroke, six-unit rounded corners and fourteen
	/// units of padding on every side.
	/// </summary>
	static Style? card;

	/// <summary>The product's purple.</summary>
	public static readonly Color Primary = Color.FromArgb("#5F368D");

	/// <summary>The primary, deepened.</summary>
	public static readonly Color PrimaryDark = Color.FromArgb("#3A2260");

	/// <summary>The primary's tint.</summary>
	public static readonly Color PrimaryLight = Color.FromArgb("#EFE9F6");

	/// <summary>The product's orange.</summary>
	public static readonly Color Accent = Color.FromArgb("#F5821F");

	/// <summary>The theme's page background.</summary>
	public static readonly Color PageBackground = Colors.White;

	/// <summary>A card's background, white like its page.</summary>
	public static readonly Color CardBackground = Colors.White;

	/// <summary>The hairline that draws a card against its background.</summary>
	public static readonly Color CardBorder = Color.FromArgb("#DEE2E6");

	/// <summary>The theme's text colour.</summary>
	public static readonly Color TextStrong = Color.FromArgb("#212529");

	/// <summary>Greyed-out text.</summary>
	public static readonly Color TextMuted = Color.FromArgb("#6C757D");

	/// <summary>Quiet text, one step below the muted text.</summary>
	public static readonly Color Hint = Color.FromArgb("#B4BAC1");

	/// <summary>Red.</summary>
	public static readonly Color Danger = Color.FromArgb("#DC3545");

	/// <summary>A line that is not drawn, for a border that keeps its place but shows none.</summary>
	public static readonly Color NoLine = Colors.Transparent;

	/// <summary>The size of a caption over a group of controls.</summary>
	public const double FontLabel = 13;

	/// <summary>Green.</summary>
	public static readonly Color Success = Color.FromArgb("#198754");
}
