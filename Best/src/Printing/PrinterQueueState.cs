using System.Runtime.InteropServices;

namespace Best.Printing;

/// <summary>
/// Asks the Windows print spooler whether a queue can take a job. The spooler API is the
/// only way to see paused, offline, out-of-paper and the other states.
/// Read-only, no parameters, no print: it cannot leave a job of its own behind.
/// </summary>
internal static class PrinterQueueState
{
    /// <summary>
    /// The bit that marks a queue as set to work offline, checked in the attributes rather than the
    /// status, so a queue can read offline here while its status says nothing.
    /// </summary>
    private const uint AttributeWorkOffline = 0x0400;

    /// <summary>
    /// Field order and widths must match the spooler's level-2 record exactly; reordering or
    /// dropping a field shifts Status and Attributes onto the wrong bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PrinterInfo2
    {
        public IntPtr ServerName;
        public IntPtr PrinterName;
        public IntPtr ShareName;
        public IntPtr PortName;
        public IntPtr DriverName;
        public IntPtr Comment;
        public IntPtr Location;
        public IntPtr DevMode;
        public IntPtr SepFile;
        public IntPtr PrintProcessor;
        public IntPtr Datatype;
        public IntPtr Parameters;
        /// <summary>
        /// The string and pointer fields are kept as raw pointers because only Status and
        /// Attributes are read, so none of the strings are marshalled.
        /// </summary>
        public IntPtr SecurityDescriptor;
        public uint Attributes;
        public uint Priority;
        public uint DefaultPriority;
        public uint StartTime;
        public uint UntilTime;
        public uint Status;
        public uint Jobs;
        public uint AveragePpm;
    }

    /// <summary>
    /// Why the queue is refusing work, or null when it is not refusing: offline, paused,
    /// in error, out of paper. Null also when the spooler will not say — an unreachable
    /// server, an access refusal — because then asking told us nothing either, and the
    /// caller's plain failure reason stands on its own.
    /// </summary>
    public static string? Read(string printerName) =>
        Info2(printerName) is (var status, var attributes)
            ? Describe(status, attributes)
            : null;

    /// <summary>
    /// The states that stop a spooled document reaching the device, in the words the
    /// cashier is shown. Offline first: it is the one that explains the rest.
    /// </summary>
    internal static string? Describe(uint status, uint attributes)
    {
        // Checked before the status table, so a queue that is both offline and paused is reported
        // only as offline.
        if ((attributes & AttributeWorkOffline) != 0)
            return "set to \"Use Printer Offline\"";

        // Table order decides which reason wins when several status bits are set at once.
        foreach (var (flag, reason) in NotReady)
            if ((status & flag) != 0)
                return reason;

        // Reached also for a status of zero, so a ready queue gives no reason.
        return null;
    }

    /// <summary>
    /// Every condition under which the queue refuses work. Printing, busy and warming up
    /// are excluded on purpose: each is transient, and naming a queue for them would be
    /// wrong more often than it were right.
    /// </summary>
    private static readonly (uint Flag, string Reason)[] NotReady =
    [
        (0x00000080, "offline"),
        (0x00000001, "paused"),
        (0x00000002, "in error"),
        (0x00000010, "out of paper"),
        (0x00000008, "jammed"),
        (0x00001000, "not available"),
        (0x00040000, "out of toner"),
        (0x00100000, "needing attention"),
        (0x00400000, "with its door open"),
        (0x00000004, "pending deletion"),
    ];

    /// <summary>Status and attribute flags of one queue at level 2, or null when the
    /// spooler will not say: an unreachable server, an access refusal, no such printer.</summary>
    private static (uint Status, uint Attributes)? Info2(string printerName)
    {
        if (!OpenPrinter(printerName, out var handle, IntPtr.Zero))
            return null;

        try
        {
            // The first call passes no buffer only to learn the size; its false return is expected
            // and ignored.
            GetPrinter(handle, 2, IntPtr.Zero, 0, out var needed);
            // A zero size means the spooler gave nothing to read, so there is no record to parse.
            if (needed <= 0)
                return null;

            // The size comes from the spooler because the record is followed by its strings in the
            // same buffer.
            var buffer = Marshal.AllocHGlobal(needed);
            try
            {
                if (!GetPrinter(handle, 2, buffer, needed, out _))
                    return null;

                var info = Marshal.PtrToStructure<PrinterInfo2>(buffer);
                return (info.Status, info.Attributes);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        finally
        {
            // Closed on every path, including the early returns, so no spooler handle outlives the
            // call.
            ClosePrinter(handle);
        }
    }

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string printerName, out IntPtr handle, IntPtr defaults);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetPrinter(
        IntPtr handle, int level, IntPtr buffer, int size, out int needed);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr handle);
}
