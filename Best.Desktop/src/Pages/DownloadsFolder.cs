namespace Best.Desktop.Pages;

// The folder file downloads are saved into: the user's Downloads folder (%USERPROFILE%\Downloads).
public static class DownloadsFolder
{
    public static string Path
        => System.IO.Path.Combine(System.Environment.GetFolderPath(
            System.Environment.SpecialFolder.UserProfile), "Downloads");

    // Writes the bytes into the folder under a cleaned-up copy of the suggested name. When a file
    // with that name is already there, the user is asked whether to replace it; declining keeps the
    // earlier copy. Returns the saved path, or null with a message when the earlier copy is kept
    // or the write failed.
    public static async Task<(string? Path, string? Error)> SaveAsync(Page? page, byte[] bytes, string fileName)
    {
        foreach (var invalid in System.IO.Path.GetInvalidFileNameChars())
        {
            // Each invalid character becomes a space, so "a/b.pdf" saves as "a b.pdf"; spaces at
            // the ends are trimmed below.
            fileName = fileName.Replace(invalid, ' ');
        }

        // This does nothing when the folder exists. It is outside the try block, so its failures
        // reach the caller.
        System.IO.Directory.CreateDirectory(Path);
        var path = System.IO.Path.Combine(Path, fileName.Trim());

        // With no page to ask, an existing file is always kept, so callers without a page never
        // overwrite anything.
        if (System.IO.File.Exists(path)
            && (page is null
                || !await page.DisplayAlertAsync(
                    "Replace the file?",
                    $"{System.IO.Path.GetFileName(path)} is already in your Downloads folder. Replace it with this copy?",
                    "Replace",
                    "Keep the old one")))
        {
            return (null, $"Kept the earlier copy: {path}");
        }

        try
        {
            await System.IO.File.WriteAllBytesAsync(path, bytes);
            return (path, null);
        }
        catch (System.IO.IOException)
        {
            // Every IOException from the write gets this message, whatever its cause.
            return (null, $"{System.IO.Path.GetFileName(path)} is open in another program - close it and try again.");
        }
        catch (UnauthorizedAccessException error)
        {
            return (null, $"The file could not be saved: {error.Message}");
        }
    }
}
