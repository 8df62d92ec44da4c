/*
 * Holds the app-wide date pattern and currency symbol as statics with built-in defaults.
 * DateTimePattern is rebuilt from DatePattern on every read, so after Apply it follows the new
 * pattern.
 */
namespace Best.Mobile.Core;

/// <summary>The product's display formats: the date pattern and the currency symbol. Apply
/// replaces the built-in values.</summary>
public static class AppFormats
{
	/// <summary>The date pattern followed by the 24-hour time.</summary>
	public static string DateTimePattern => $"{DatePattern} HH:mm";

	/// <summary>The date pattern, dd-MMM-yyyy until Apply sets another. Read-only outside so
	/// nothing sets it piecemeal; Apply is the intended call.</summary>
	public static string DatePattern { get; private set; } = "dd-MMM-yyyy";

	/// <summary>The currency symbol, ₹ until Apply sets another. Read-only outside for the same
	/// reason as the date pattern.</summary>
	public static string Symbol { get; private set; } = "₹";

	/// <summary>Applies a date pattern and currency symbol. Empty pieces leave the current values
	/// standing.</summary>
	public static void Apply(string datePattern, string symbol)
	{
		// A null, empty or whitespace-only argument skips its assignment, so Apply("", "$")
		// changes only the symbol.
		if (!string.IsNullOrWhiteSpace(datePattern)) DatePattern = datePattern;
		if (!string.IsNullOrWhiteSpace(symbol)) Symbol = symbol;
	}
}
