namespace Best.Printing;

/// <summary>Direct printing, straight to a named printer.</summary>
public interface IDirectPrintService
{
    /// <summary>Prints a document straight to the named printer.</summary>
    Task<PrintResult> PrintAsync(PrintJob job, string printerName, CancellationToken cancellationToken = default);

    /// <summary>The printers installed on this server.</summary>
    IReadOnlyList<string> InstalledPrinters();

    /// <summary>Why direct printing will not print on the printer named, or null where nothing
    /// obstructs it.</summary>
    string Problem(string printerName);
}
