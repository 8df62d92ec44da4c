using Best.Core.Entry;
using Best.Core.Hosting;

using Contracting.Models;

using Microsoft.Extensions.Configuration;

namespace Best.Data;

/// <summary>
/// Where a purchase bill's original PDF or camera image lives on disk.
///
/// Deliberately not in the database. These files are routinely tens of
/// megabytes (a 300 dpi A3 scan is well over 10 MB) — they are never
/// queried, only opened and shown.
///
/// The default root lives under AppDataPaths.CombineForTenant, so under
/// tenancy every documents path carries the centre name; the setting
/// <c>PurchaseBillDocuments:RootPath</c> replaces it with a fixed folder.
/// Only the stored file's own name is recorded on the bill.
/// </summary>
public class PurchaseBillDocumentStore
{
    /// <summary>The largest attachment accepted: 10 MB.</summary>
    public const long MaxBytes = 10 * 1024 * 1024;

    /// <summary>
    /// Extensions accepted for an attachment, comma-separated. Clients that
    /// filter what they offer should keep to this list — a file offered there
    /// but refused here is a rejection with no obvious reason to the user.
    /// </summary>
    public static string AcceptedExtensions => string.Join(",", ContentTypesByExtension.Keys);

    /// <summary>
    /// The key set is also the accept list: an extension missing here is refused by AttachAsync and
    /// left out of AcceptedExtensions.
    /// </summary>
    private static readonly Dictionary<string, string> ContentTypesByExtension =
        new(StringComparer.OrdinalIgnoreCase)
        {
            [".pdf"] = "application/pdf",
            [".jpg"] = "image/jpeg",
            [".jpeg"] = "image/jpeg",
            [".png"] = "image/png",
            [".webp"] = "image/webp",
            [".gif"] = "image/gif",
            [".bmp"] = "image/bmp",
            [".tif"] = "image/tiff",
            [".tiff"] = "image/tiff"
        };

    private readonly string fixedRoot;

    /// <summary>
    /// Computed on every access, so under tenancy each call resolves against the current tenant's
    /// folder.
    /// </summary>
    private string rootPath => fixedRoot ?? AppDataPaths.CombineForTenant("Best", "PurchaseBills");

    public PurchaseBillDocumentStore(IConfiguration configuration)
    {
        string configured = configuration["PurchaseBillDocuments:RootPath"];
        // Whitespace-only settings count as unset and fall back to the tenant path.
        fixedRoot = string.IsNullOrWhiteSpace(configured) ? null : configured;
    }

    private static string ResolveRoot(string configured)
    {
        if (!string.IsNullOrWhiteSpace(configured)) return configured;
        return AppDataPaths.Combine("Best", "PurchaseBills");
    }

    /// <summary>For tests: a directory of their own to write in.</summary>
    public PurchaseBillDocumentStore(string rootPath) => fixedRoot = rootPath;

    public string RootPath => rootPath;

    public static string ContentTypeFor(string fileName)
        => ContentTypesByExtension.TryGetValue(Path.GetExtension(fileName), out string contentType) ? contentType : null;

    /// <summary>
    /// Copies an uploaded file into place and records it on the bill. Any
    /// previously attached file is replaced and its old path deleted — a
    /// bill carries one preserved original, not a collection, and the
    /// sequential number already names the file so a re-attach must not
    /// leave the superseded one behind.
    /// </summary>
    public async Task AttachAsync(PurchaseBill bill, Stream content, string originalFileName,
        CancellationToken cancellationToken = default)
    {
        string contentType = ContentTypeFor(originalFileName)
            ?? throw new InvalidOperationException($"\"{originalFileName}\" is not a PDF or image file.");

        Directory.CreateDirectory(rootPath);
        // The GUID suffix gives each re-attach a new name, so writing the new file never
        // overwrites the old one before the switch.
        string storedName = $"{((SerialEntity)bill).SerialNumber}-{Guid.NewGuid():N}{Path.GetExtension(originalFileName).ToLowerInvariant()}";
        await using (var file = File.Create(Path.Combine(rootPath, storedName)))
            await content.CopyToAsync(file, cancellationToken);

        // The old file is deleted only after the new one has been written, so a failed copy leaves
        // the bill's current document untouched.
        Delete(bill.DocumentPath);

        bill.DocumentPath = storedName;
        bill.DocumentContentType = contentType;
        bill.DocumentFileName = Path.GetFileName(originalFileName);
    }

    public Stream Open(PurchaseBill bill)
    {
        string path = FullPath(bill.DocumentPath);
        // Null for no document or a missing file; callers must handle null.
        if (path == null || !File.Exists(path)) return null;
        return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
    }

    public void Delete(string documentPath)
    {
        string path = FullPath(documentPath);
        if (path != null && File.Exists(path)) File.Delete(path);
    }

    private string FullPath(string documentPath)
    {
        // Only the file's own name is ever stored or honoured, so a tampered
        // value cannot start reading or deleting outside this folder.
        return string.IsNullOrEmpty(documentPath) ? null : Path.Combine(rootPath, Path.GetFileName(documentPath));
    }
}
