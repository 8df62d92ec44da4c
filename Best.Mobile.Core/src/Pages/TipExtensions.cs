using Microsoft.Maui.Controls;

namespace Best.Mobile.Core.Pages;

/// <summary>Attach a hover tip to any control.</summary>
internal static class TipExtensions
{
	public static T Tip<T> (this T view, string text) where T : View
	{
		// Returns the same view so the tip can be chained inside an object initializer.
		ToolTipProperties.SetText(view, text);
		return view;
	}
}
