using System.Text.Json;

namespace Best.Core.Branding;

/// <summary>
/// A customer's branding laid over the build's own: read from <c>branding/branding.json</c> beside
/// the program (name, account domain, brand colour and the company details the documents print),
/// with the images it names in the same folder. A missing file is no overlay; a broken one is
/// ignored and its <see cref="Problem"/> told.
/// </summary>
public sealed class BrandingOverlay
{
    /// <summary>The purple the build is coloured with when the overlay names no colour.</summary>
    public const string DefaultBrandColor = "#5F368D";

    public string? Name { get; init; }

    public string? AccountDomain { get; init; }

    public string BrandColor { get; init; } = DefaultBrandColor;

    /// <summary>The customer's company details, by the field names the company profile takes.</summary>
    public IReadOnlyDictionary<string, string> Company { get; init; } = new Dictionary<string, string>();

    /// <summary>Why the overlay file was ignored; null when it was read or there was none.</summary>
    public string? Problem { get; init; }

    /// <summary>The folder the overlay's files are in.</summary>
    public string Folder { get; init; } = DefaultFolder;

    public static string DefaultFolder => Path.Combine(AppContext.BaseDirectory, "branding");

    /// <summary>A file of the overlay, by name.</summary>
    public string FilePath(string fileName) => Path.Combine(Folder, fileName);

    public static BrandingOverlay LoadDefault() => Load(DefaultFolder);

    public static BrandingOverlay Load(string folder)
    {
        var file = Path.Combine(folder, "branding.json");
        if (!File.Exists(file)) return new BrandingOverlay { Folder = folder };
        try
        {
            var read = JsonSerializer.Deserialize<OverlayFile>(File.ReadAllText(file), Json) ?? new OverlayFile();
            return new BrandingOverlay
            {
                Folder = folder,
                Name = read.Name,
                AccountDomain = read.AccountDomain,
                BrandColor = string.IsNullOrWhiteSpace(read.BrandColor) ? DefaultBrandColor : read.BrandColor.Trim(),
                Company = read.Company ?? new Dictionary<string, string>()
            };
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return new BrandingOverlay { Folder = folder, Problem = $"{file}: {ex.Message}" };
        }
    }

    internal static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

    private sealed class OverlayFile
    {
        public string? Name { get; set; }
        public string? AccountDomain { get; set; }
        public string? BrandColor { get; set; }
        public Dictionary<string, string>? Company { get; set; }
    }
}
