using System.Threading;
using System.Threading.Tasks;

namespace Accounting.Import;

/// <summary>
/// Exports a legacy MDB file to plain-text files in an output folder, which the legacy importer then reads.
/// </summary>
public interface ILegacyExporter
{
    /// <summary>
    /// Takes the MDB path and an output folder; the legacy importer reads the plain-text files
    /// written there.
    /// </summary>
    Task ExportAsync(string mdbPath, string outFolder, CancellationToken cancellationToken = default);
}
