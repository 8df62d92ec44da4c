namespace Best.Printing;

/// <summary>
/// The machine's installed printers. Wrapping them behind an interface lets the settings
/// page be tested without real printers.
/// </summary>
public interface IPrinterCatalog
{
    /// <summary>
    /// Whether this process can read the machine's printers at all - false on a non-Windows
    /// host, where the list is always empty rather than an exception.
    /// </summary>
    bool IsSupported { get; }

    /// <summary>All installed printer names, sorted, never containing <see langword="null"/> or blanks.</summary>
    IReadOnlyList<string> InstalledPrinters();

    /// <summary>
    /// The machine's default printer, or <see langword="null"/> when there is none installed
    /// or nothing could be read.
    /// </summary>
    string? DefaultPrinter();

    /// <summary>
    /// Why the printer cannot take a job right now, or <see langword="null"/> when it is ready
    /// or its state is unknown.
    /// </summary>
    public string? NotReadyReason(string printerName)
    {
        // This default implementation reports every printer as ready, so implementers that cannot
        // read queue state need not override it.
        return null;
    }
}
