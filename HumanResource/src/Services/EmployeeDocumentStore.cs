using System.Text.RegularExpressions;
using Best.Core.Hosting;

namespace HumanResource.Services;

/// <summary>Keeps an employee's scanned paperwork off the database: a small row on
/// the employee, but the PDF / JPG / PNG itself sits in the host's persistent data
/// folder under <c>HumanResource\Documents</c>. The root is settled per-call in
/// <see cref="rootPath"/> so a tenant whose folder is resolved on first use still
/// lands in its own sandbox.</summary>
public sealed partial class EmployeeDocumentStore
{
    // Five megabytes covers a scanned two-page agreement easily while still allowing the higher resolution version
    // of a simple address proof.  The limit is deliberately checked as the stream is copied, so an oversized upload
    // never becomes framework's responsibility to reject or remember.
    public const long MaxBytes = 5L * 1024 * 1024;

    /// <summary>
    /// Keys carry the leading dot because Path.GetExtension returns it; the comparer lets ".PDF"
    /// and ".Pdf" match too, though the stored name is lowered separately.
    /// </summary>
    private static readonly Dictionary<string, string> ContentTypesByExtension = new(StringComparer.OrdinalIgnoreCase)
    {
        [".pdf"] = "application/pdf",
        [".jpg"] = "image/jpeg",
        [".jpeg"] = "image/jpeg",
        [".png"] = "image/png"
    };

    /// <summary>
    /// Snapshot of the dictionary keys, so both ".jpg" and ".jpeg" appear; callers cannot change
    /// the table through this list.
    /// </summary>
    public static IReadOnlyList<string> AcceptedExtensions { get; } = ContentTypesByExtension.Keys.ToList();

    private readonly string? fixedRoot;
    private readonly string? dataFolderName;

    /// <summary><c>{numeric employee id}-{random token}{extension}</c>, no separators
    /// possible in it, so the name can never climb out of the folder it lives in.</summary>
    [GeneratedRegex("^[0-9]+-[0-9a-f]{32}\\.(pdf|jpg|jpeg|png)$")]
    private static partial Regex StoredNamePattern();

    /// <summary>
    /// Evaluated on every access rather than cached, so the tenant folder is resolved at the moment
    /// of use and a fixed root always wins.
    /// </summary>
    private string rootPath => fixedRoot ?? AppDataPaths.CombineForTenant(dataFolderName, "HumanResource", "Documents");

    public EmployeeDocumentStore(string rootPath) => fixedRoot = rootPath;

    /// <summary>Store at <paramref name="configured"/> when it is set (a Docker
    /// volume, a shared archive), otherwise the well-known place under the tenant's
    /// data folder. When <paramref name="configured"/> is set the tenant folder is
    /// never consulted.</summary>
    public static EmployeeDocumentStore For(string? configured, string dataFolderName)
        => string.IsNullOrWhiteSpace(configured) ? new EmployeeDocumentStore(null, dataFolderName) : new EmployeeDocumentStore(configured);

    /// <summary>
    /// Only For reaches this with a null fixedRoot; the public constructor always sets a fixed root
    /// and leaves dataFolderName null.
    /// </summary>
    private EmployeeDocumentStore(string? fixedRoot, string dataFolderName)
    {
        this.fixedRoot = fixedRoot;
        this.dataFolderName = dataFolderName;
    }

    public string RootPath => rootPath;

    /// <summary>Where the files will be kept: the configured place when it is set,
    /// otherwise <c>HumanResource\Documents</c> under the host's persistent data
    /// folder.</summary>
    public static string ResolveRoot(string? configured, string dataFolderName)
        => string.IsNullOrWhiteSpace(configured)
            ? AppDataPaths.Combine(dataFolderName, "HumanResource", "Documents")
            : configured;

    /// <summary><see langword="null"/> when the name is not a PDF or a picture this
    /// store will take.</summary>
    public static string? ContentTypeFor(string? fileName)
        => string.IsNullOrWhiteSpace(fileName) ? null : ContentTypesByExtension.GetValueOrDefault(Path.GetExtension(fileName));

    /// <summary>The part of a browser-supplied name worth showing - no folder
    /// portion, no control characters, bounded length.</summary>
    public static string SafeDisplayName(string? fileName)
    {
        // Backslashes are folded to slashes first so a Windows path such as "C:\scans\id.pdf" is
        // cut to "id.pdf" on any host.
        var name = (fileName ?? string.Empty).Replace('\\', '/');
        name = name[(name.LastIndexOf('/') + 1)..];
        // Trailing dots are stripped as well as spaces, so "report.pdf." does not end up with an
        // empty extension; a name of only dots becomes "document".
        name = new string(name.Where(c => !char.IsControl(c)).ToArray()).Trim().Trim('.');
        if (name.Length == 0) return "document";
        if (name.Length <= 150) return name;
        var extension = Path.GetExtension(name);
        // Keeps the extension when truncating: a 200-character name ending ".pdf" becomes 146
        // characters of stem plus ".pdf", exactly 150.
        return name[..(150 - extension.Length)] + extension;
    }

    /// <summary>Write an uploaded file. Throws <see cref="DocumentUploadException"/>
    /// - carrying a message worth a user's eyes - when it is too big, is not a
    /// PDF / JPG / PNG, or is none of those despite what the name says.</summary>
    public async Task<StoredDocumentFile> SaveAsync(int employeeId, Stream content, string? originalFileName, bool imageOnly = false, CancellationToken cancellationToken = default)
    {
        var displayName = SafeDisplayName(originalFileName);
        // Lowered here because the stored-name pattern only accepts lowercase extensions;
        // "SCAN.PDF" is stored as "...pdf" and stays reachable.
        var extension = Path.GetExtension(displayName).ToLowerInvariant();
        var contentType = ContentTypeFor(displayName)
            ?? throw new DocumentUploadException($"\"{displayName}\" is not a PDF, JPG or PNG file.");
        // The PDF check comes before reading the stream, so a rejected photo costs no upload
        // buffering.
        if (imageOnly && contentType == "application/pdf")
            throw new DocumentUploadException($"\"{displayName}\" is a PDF - a photo must be a JPG or PNG picture.");

        using var buffer = new MemoryStream();
        var scratch = new byte[81920];
        int read;
        while ((read = await content.ReadAsync(scratch, cancellationToken)) > 0)
        {
            buffer.Write(scratch, 0, read);
            // Checked after each chunk, so at most one 80 KB chunk beyond the limit is ever held
            // before the upload is refused.
            if (buffer.Length > MaxBytes)
                throw new DocumentUploadException($"\"{displayName}\" is larger than {MaxBytes / (1024 * 1024)} MB.");
        }
        // An empty stream would otherwise pass into the signature check with a zero-length head
        // and fail with the less helpful "not really" message.
        if (buffer.Length == 0) throw new DocumentUploadException($"\"{displayName}\" is empty.");
        // GetBuffer avoids a copy but may be longer than the data, hence the slice bounded by the
        // actual length, at most 16 bytes.
        if (!ContentMatches(buffer.GetBuffer().AsSpan(0, (int)Math.Min(buffer.Length, 16)), contentType))
            throw new DocumentUploadException($"\"{displayName}\" is not really a {extension.TrimStart('.').ToUpperInvariant()} file.");

        Directory.CreateDirectory(rootPath);
        // The employee id plus a 32-hex-digit GUID is exactly the shape StoredNamePattern accepts;
        // changing either part makes saved files unreadable through Open.
        var storedName = $"{employeeId}-{Guid.NewGuid():N}{extension}";
        // The buffer was left at its end by the read loop; without rewinding, the copy would write
        // nothing.
        buffer.Position = 0;
        // CreateNew makes a name collision throw instead of overwriting another employee's file.
        await using var file = new FileStream(Path.Combine(rootPath, storedName), FileMode.CreateNew, FileAccess.Write, FileShare.None);
        await buffer.CopyToAsync(file, cancellationToken);
        return new StoredDocumentFile(storedName, displayName, contentType, buffer.Length);
    }

    /// <summary>The extension decides how the file is served, so the bytes have to
    /// back it up - otherwise renaming any file to ".pdf" would have it opened as a PDF.</summary>
    private static bool ContentMatches(ReadOnlySpan<byte> head, string contentType) => contentType switch
    {
        "application/pdf" => head.Length >= 4 && head[0] == (byte)'%' && head[1] == (byte)'P' && head[2] == (byte)'D' && head[3] == (byte)'F',
        "image/jpeg" => head.Length >= 3 && head[0] == 0xFF && head[1] == 0xD8 && head[2] == 0xFF, // SOI marker - the first segment of every JPEG
        "image/png" => head.Length >= 8 && head[0] == 0x89 && head[1] == (byte)'P' && head[2] == (byte)'N' && head[3] == (byte)'G'
                    && head[4] == 13 && head[5] == 10 && head[6] == 26 && head[7] == 10,
        _ => false
    };

    public Stream? Open(string? storedFileName)
    {
        // A name that fails the pattern gives null here, so the result is "not found" rather than
        // an exception.
        var path = FullPath(storedFileName);
        return path is not null && File.Exists(path)
            ? new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)
            : null;
    }

    public void Delete(string? storedFileName)
    {
        var path = FullPath(storedFileName);
        if (path is not null && File.Exists(path)) File.Delete(path);
    }

    public bool Exists(string? storedFileName)
    {
        var path = FullPath(storedFileName);
        return path is not null && File.Exists(path);
    }

    /// <summary>The full path to the file, or <see langword="null"/> for anything that is not one of ours - so a name taken from a request can never become a read outside the documents folder.</summary>
    private string? FullPath(string? storedFileName)
        => string.IsNullOrEmpty(storedFileName) || !StoredNamePattern().IsMatch(storedFileName)
            ? null
            : Path.Combine(rootPath, storedFileName);
}

#if OTHER_VERSIONS // another version of StoredDocumentFile; the callers use Services/StoredDocumentFile.cs
/// <summary>What has been written to disk for one uploaded file.</summary>
public sealed record StoredDocumentFile(string StoredFileName, string DisplayName, string ContentType, long Size);
#endif

#if OTHER_VERSIONS // a second copy of DocumentUploadException; built once from Services/DocumentUploadException.cs
/// <summary>A user's mistake on the way in, not a server fault - the message is safe to show beside the file list.</summary>
public sealed class DocumentUploadException(string message) : Exception(message);
#endif
