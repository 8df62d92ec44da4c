namespace Accounting.Import;

/// <summary>Keeps each import's log as a text file in one folder, named for the year and the time.</summary>
public sealed class ImportLogStore(string folder)
{
    /// <summary>Writes the log and returns its path; null when the folder cannot be written (the import itself stands).</summary>
    public string? Save(string yearName, IEnumerable<string> lines)
    {
        var name = string.Concat(yearName.Select(c => char.IsLetterOrDigit(c) ? c : '_'));
        var path = Path.Combine(folder, $"legacy-import-{name}-{DateTime.Now:yyyyMMdd-HHmmss-fff}.log");
        try
        {
            Directory.CreateDirectory(folder);
            File.WriteAllLines(path, lines);
            return path;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
