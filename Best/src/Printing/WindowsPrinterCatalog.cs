/*
 * Reads the Windows printer list, the default printer and a printer's not-ready reason. Each
 * public method checks for Windows first, then calls a Windows-only helper inside a try block, so
 * any other host or any exception gives an empty list or null instead of throwing.
 */
using System.Drawing.Printing;
using System.Runtime.Versioning;

namespace Best.Printing;

public sealed class WindowsPrinterCatalog : IPrinterCatalog
{
    /// <summary>
    /// Only checks the operating system, so it stays true on Windows even when reading the printers
    /// fails.
    /// </summary>
    public bool IsSupported => OperatingSystem.IsWindows();

    public IReadOnlyList<string> InstalledPrinters()
    {
        if (!OperatingSystem.IsWindows())
        {
            return [];
        }

        try
        {
            return Read();
        }
        catch (Exception)
        {
            return [];
        }
    }

    public string? DefaultPrinter()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            return ReadDefault();
        }
        catch (Exception)
        {
            return null;
        }
    }

    public string? NotReadyReason(string printerName)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(printerName))
        {
            return null;
        }

        try
        {
            return PrinterQueueState.Read(printerName);
        }
        catch (Exception)
        {
            return null;   // unknown - never block a print on a failed READ
        }
    }

    [SupportedOSPlatform("windows")]
    private static IReadOnlyList<string> Read()
    {
        // Blank names are dropped and the rest are sorted ignoring case, so "hp" and "HP2" come
        // before "Zebra".
        return PrinterSettings.InstalledPrinters.Cast<string>()
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    [SupportedOSPlatform("windows")]
    private static string? ReadDefault()
    {
        PrinterSettings settings = new();

        // An invalid or unnamed default gives null rather than an empty name.
        if (!settings.IsValid || string.IsNullOrWhiteSpace(settings.PrinterName))
        {
            return null;
        }

        return settings.PrinterName;
    }
}
