// Stands in for System.Drawing.Printing.PrinterSettings and InvalidPrinterException of System.Drawing.Common,
// whose printing runs only on Windows: the server's printer catalogue names them. Here the printers are the
// ones the machine's print system (CUPS, through lpstat) knows; without it there are none.
using System.Collections;
using System.Diagnostics;

namespace System.Drawing.Printing;

/// <summary>The machine's printers and its default printer.</summary>
public sealed class PrinterSettings
{
    /// <summary>The names of the installed printers.</summary>
    public static StringCollection InstalledPrinters =>
        new(Lpstat("-e").Select(line => line.Trim()).Where(name => name.Length > 0));

    /// <summary>The printer these settings print to: the machine's default printer.</summary>
    public string PrinterName { get; set; } =
        Lpstat("-d").Select(line => line.Split(':', 2)).Where(p => p.Length == 2).Select(p => p[1].Trim())
            .FirstOrDefault(name => name.Length > 0 && !name.Contains(' ')) ?? string.Empty;

    /// <summary>Whether <see cref="PrinterName"/> names an installed printer.</summary>
    public bool IsValid => InstalledPrinters.Cast<string>().Contains(PrinterName);

    private static IReadOnlyList<string> Lpstat(string option)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo("lpstat", option)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            });
            if (process is null) return [];
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode == 0 ? output.Split('\n', StringSplitOptions.RemoveEmptyEntries) : [];
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return [];
        }
    }

    /// <summary>A list of printer names.</summary>
    public sealed class StringCollection(IEnumerable<string> names) : IEnumerable
    {
        private readonly List<string> items = names.ToList();
        public int Count => items.Count;
        public string this[int index] => items[index];
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }
}

/// <summary>Thrown when a printer is not available.</summary>
public class InvalidPrinterException(PrinterSettings settings)
    : SystemException($"Printer '{settings.PrinterName}' is not available.");
