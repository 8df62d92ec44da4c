/*
 * Describes how a page takes an uploaded CSV file; hosts that implement only ImportCsvAsync get a
 * null preview and do-nothing recheck, confirm and cancel steps. Each row carries its cells and
 * any problem text.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Best.Controls;

public interface ICsvImportHost
{
    Task ImportCsvAsync(string fileName, string content);

    CsvImportPreview ImportPreview => null;
    Task RecheckImportAsync() => Task.CompletedTask;
    Task ConfirmImportAsync() => Task.CompletedTask;
    void CancelImport() { }
}

public sealed class CsvImportRow
{
    public required int Number { get; init; }
    public required string Problem { get; set; }
    public bool HasProblem => Problem.Length > 0;
    public required List<string> Cells { get; init; }
}
