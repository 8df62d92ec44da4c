/*
 * Exports tables of a legacy .mdb to CSV files by running the embedded PowerShell script under the
 * 32-bit Windows PowerShell, since the DAO engine it uses is 32-bit only. ExportAsync validates
 * the path, locates PowerShell through PowerShell32Path, copies the book (and an all.mdb beside
 * it, when present) into a fresh temp folder, writes Script there and starts it with those copies
 * and the output folder as arguments. It drains both output streams while awaiting exit under a
 * timeout, and turns a nonzero exit code or a missing main3.csv into a LegacyImportException. The
 * temp folder is deleted on every way out.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Accounting.Import;

/// <summary>
/// Runs an .mdb through Microsoft's DAO 3.5 engine, which exists only in the 32-bit Windows
/// world. On a 64-bit system that means the 32-bit PowerShell that ships inside Windows, and the
/// .NET code drives it as a child process.
/// </summary>
public sealed class Win32LegacyExporter(TimeSpan? timeout = null) : ILegacyExporter
{
    /// <summary>
    /// Null means five minutes, and this limit covers only the wait for the child process to exit,
    /// not the file copies that come before it.
    /// </summary>
    private readonly TimeSpan timeout = timeout ?? TimeSpan.FromMinutes(5);

    /// <summary>
    /// The script writes main2 through main5 from the book, plus allt when -AllMdb is given, each
    /// as a BOM-less UTF-8 CSV with a header row and every cell quoted, inner quotes doubled. Nulls
    /// become empty strings, dates become yyyy-MM-dd HH:mm:ss, and single, double and decimal
    /// values pass through double with the invariant round-trip format, so 12.5 is written as 12.5
    /// whatever the machine's locale. Databases are opened read-only.
    /// </summary>
    internal const string Script =
        """

        param([string]$Mdb, [string]$Out, [string]$AllMdb)
        $ErrorActionPreference = 'Stop'
        $inv = [Globalization.CultureInfo]::InvariantCulture
        function Cell($v) {
            if ($v -eq $null -or $v -is [System.DBNull]) { return '' }
            if ($v -is [datetime]) { return $v.ToString('yyyy-MM-dd HH:mm:ss', $inv) }
            if ($v -is [double] -or $v -is [single] -or $v -is [decimal]) { return ([double]$v).ToString('R', $inv) }
            return [string]$v
        }
        function Quote($s) { return '"' + ($s -replace '"', '""') + '"' }
        function Export-Table($db, $table, $path) {
            $rs = $db.OpenRecordset('select * from [' + $table + ']', 4)
            $enc = New-Object System.Text.UTF8Encoding($false)
            $w = New-Object System.IO.StreamWriter($path, $false, $enc)
            try {
                $names = @(); for ($i = 0; $i -lt $rs.Fields.Count; $i++) { $names += (Quote $rs.Fields.Item($i).Name) }
                $w.WriteLine($names -join ',')
                while (-not $rs.EOF) {
                    $cells = @(); for ($i = 0; $i -lt $rs.Fields.Count; $i++) { $cells += (Quote (Cell $rs.Fields.Item($i).Value)) }
                    $w.WriteLine($cells -join ',')
                    $rs.MoveNext()
                }
            } finally { $w.Close(); $rs.Close() }
        }
        $engine = New-Object -ComObject DAO.DBEngine.35
        $db = $engine.OpenDatabase($Mdb, $false, $true)
        try { foreach ($t in 'main2', 'main3', 'main4', 'main5') { Export-Table $db $t (Join-Path $Out ($t + '.csv')) } } finally { $db.Close() }
        if ($AllMdb) {
            $a = $engine.OpenDatabase($AllMdb, $false, $true)
            try { Export-Table $a 'allt' (Join-Path $Out 'allt.csv') } finally { $a.Close() }
        }

        """;

    /// <summary>Finds the 32-bit Windows PowerShell, or null if it is not there.</summary>
    public static string? PowerShell32Path()
    {
        // Off Windows the caller gets null, which ExportAsync reports as a missing 32-bit
        // PowerShell.
        if (!OperatingSystem.IsWindows()) return null;

        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // On 64-bit Windows the SysWOW64 copy is the 32-bit PowerShell the DAO COM object needs.
        var candidate = Path.Combine(windows, "SysWOW64", "WindowsPowerShell", "v1.0", "powershell.exe");
        if (File.Exists(candidate)) return candidate;

        // A genuinely 32-bit operating system has no SysWOW64 and its plain System32 is already
        // the 32-bit world.
        var plain = Path.Combine(windows, "System32", "WindowsPowerShell", "v1.0", "powershell.exe");
        // On a 64-bit system the System32 copy is the 64-bit one and cannot load DAO, so it is
        // accepted only on a 32-bit system.
        return !Environment.Is64BitOperatingSystem && File.Exists(plain) ? plain : null;
    }

    public async Task ExportAsync(string mdbPath, string outFolder, CancellationToken cancellationToken = default)
    {
        // The extension check ignores case, so BOOK.MDB passes while book.accdb does not.
        if (!File.Exists(mdbPath) || !Path.GetExtension(mdbPath).Equals(".mdb", StringComparison.OrdinalIgnoreCase))
            throw new LegacyImportException($"{mdbPath} is not an .mdb file that exists on this computer.");

        var powershell = PowerShell32Path()
            ?? throw new LegacyImportException("Reading the legacy .mdb needs the 32-bit Windows PowerShell "
                + "(SysWOW64) and its DAO 3.5 engine, which this computer does not have. Export the tables "
                + "to CSV on a Windows PC with C:\\Ixdenor\\Bursar\\export-mdb.ps1 and import that folder instead.");

        // Copies inside one temp folder: the engine locks the file it is given, Access may
        // hold the original, and the temp folder also holds the script and the copy of all.mdb.
        var work = Path.Combine(Path.GetTempPath(), "best-legacy-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        try
        {
            var copy = Path.Combine(work, "book.mdb");
            File.Copy(mdbPath, copy);
            string? allCopy = null;
            // all.mdb is only looked for in the book's own folder; without it, -AllMdb is not
            // passed and no allt.csv appears.
            var libraryBook = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(mdbPath))!, "all.mdb");
            if (File.Exists(libraryBook))
            {
                allCopy = Path.Combine(work, "all.mdb");
                File.Copy(libraryBook, allCopy);
            }

            var script = Path.Combine(work, "export.ps1");
            // The byte order mark makes Windows PowerShell read the script as UTF-8 rather than in
            // the system code page.
            await File.WriteAllTextAsync(script, Script, new UTF8Encoding(true), cancellationToken);
            Directory.CreateDirectory(outFolder);

            var start = new ProcessStartInfo(powershell)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = work,
            };
            // ArgumentList quotes each item separately, so paths with spaces reach the script
            // intact; Bypass lets the unsigned temp script run under any execution policy.
            foreach (var argument in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass",
                "-File", script, "-Mdb", copy, "-Out", outFolder })
                start.ArgumentList.Add(argument);
            if (allCopy != null) { start.ArgumentList.Add("-AllMdb"); start.ArgumentList.Add(allCopy); }

            using var process = Process.Start(start) ?? throw new LegacyImportException("The 32-bit PowerShell could not be started.");
            // Both pipes are read before waiting, so a child that fills a pipe buffer cannot stall
            // on writing while this side waits for it to exit.
            var output = process.StandardOutput.ReadToEndAsync(cancellationToken);
            var errors = process.StandardError.ReadToEndAsync(cancellationToken);
            // The linked source fires on the caller's cancellation or on the timeout, and the
            // catch below tells the two apart by checking the caller's own token.
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            limit.CancelAfter(timeout);
            try { await process.WaitForExitAsync(limit.Token); }
            catch (OperationCanceledException)
            {
                // Kill throws InvalidOperationException when the process has already exited, which
                // leaves nothing to stop.
                try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                if (cancellationToken.IsCancellationRequested)
                    throw new OperationCanceledException(cancellationToken);
                throw new LegacyImportException($"Reading the legacy file took longer than {timeout.TotalMinutes:0} minutes and was stopped.");
            }

            var errorText = (await errors).Trim();
            // Success needs both a zero exit code and main3.csv in the output folder; the error
            // text is preferred over standard output as the detail, cut to 600 characters.
            if (process.ExitCode != 0 || !File.Exists(Path.Combine(outFolder, "main3.csv")))
            {
                var detail = errorText.Length > 0 ? errorText : (await output).Trim();
                throw new LegacyImportException($"The legacy file could not be read (exit code {process.ExitCode}): "
                    + (detail.Length > 600 ? detail[..600] : detail));
            }
        }
        finally { try { Directory.Delete(work, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }
}
