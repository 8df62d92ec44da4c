namespace Contracting.Reports;

/// <summary>
/// The client's brand on every printed report, set once at start-up from the branding overlay: the
/// banner picture across the top of a document and the colour of the band behind it.
/// </summary>
public static class ClientBrand
{
    /// <summary>Where the banner picture is expected; the file need not exist.</summary>
    public static string? BandImagePath { get; set; }

    /// <summary>The brand colour as the overlay gives it ("#5F368D"); blank when it gives none.</summary>
    public static string? BandColor { get; set; }

    /// <summary>The band colour in force, trimmed; null when none is set, so each report keeps its own.</summary>
    public static string? CurrentBandColor => string.IsNullOrWhiteSpace(BandColor) ? null : BandColor.Trim();

    /// <summary>The banner picture's path when the file is there; null otherwise.</summary>
    public static string? BandPath() =>
        !string.IsNullOrWhiteSpace(BandImagePath) && File.Exists(BandImagePath) ? BandImagePath : null;
}
