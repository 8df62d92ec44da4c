using System.Diagnostics;
using System.Drawing.Imaging;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text.Json;

namespace Best.TrayStatus;

/// <summary>
/// A notification-area presence for Best: the running service is visible and
/// the installed app is one click away, but Best stays fully stoppable.
/// </summary>
internal static class Program
{
    // The brand folder is resolved from the executable location; these are
    // deliberately not configurable.
    private static readonly string Version =
        Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "?";
    private static readonly string BrandFolder =
        Path.Combine(AppContext.BaseDirectory, "branding");
    /// <summary>
    /// The brand name is read once, at type initialization, and an empty or absent name falls back
    /// to "Best".
    /// </summary>
    private static readonly string ProductName = ReadBrandName() ?? "Best";
    private const string ServiceName = "Best";
    private const string AppUrl = "http://localhost:5000";
    private const int PollIntervalMs = 5000;

    [STAThread]
    private static void Main()
    {
        // One tray per session; a second launch must not stack icons.
        using var mutex = new Mutex(true, @"Local\Best.TrayStatus", out var firstInstance);
        // Mono keeps a named mutex inside its own process, so there a lock on a per-user file tells the second launch.
        using var monoLock = Type.GetType("Mono.Runtime") is null ? null : new FileStream(
            Path.Combine(Path.GetTempPath(), $"Best.TrayStatus.{Environment.UserName}.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
        if (!firstInstance)
        {
            return;
        }

        try
        {
            monoLock?.Lock(0, 1);
        }
        catch (IOException)
        {
            return;
        }

        ApplicationConfiguration.Initialize();

        using var logo = LoadLogo();
        // All three state icons are built once from one logo, so each poll only swaps references
        // instead of re-rendering.
        using var runningIcon = BuildLogoIcon(logo, Color.FromArgb(34, 170, 76));
        using var stoppedIcon = BuildLogoIcon(logo, Color.FromArgb(220, 38, 38));
        using var unknownIcon = BuildLogoIcon(logo, Color.FromArgb(128, 128, 128));

        using var menu = new ContextMenuStrip();
        menu.Items.Add($"{ProductName} {Version}").Enabled = false;
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add($"Open {ProductName}").Click += (_, _) => OpenApp();
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit").Click += (_, _) => Application.Exit();

        using var notifyIcon = new NotifyIcon
        {
            Icon = unknownIcon,
            Text = $"{ProductName} {Version} - checking...",
            ContextMenuStrip = menu,
            Visible = true
        };
        notifyIcon.DoubleClick += (_, _) => OpenApp();

        // The running check lives in the tray, not behind an admin prompt.
        using var timer = new System.Windows.Forms.Timer { Interval = PollIntervalMs };
        timer.Tick += (_, _) => Refresh(notifyIcon, runningIcon, stoppedIcon, unknownIcon);
        // The first refresh runs immediately so the grey "checking" state lasts only until this
        // call, not a full poll interval.
        Refresh(notifyIcon, runningIcon, stoppedIcon, unknownIcon);
        timer.Start();

        // Run without a main form, so the loop lives until Exit calls Application.Exit.
        Application.Run();
    }

    /// <summary>
    /// The friendly brand name for the tray label, read from the brand the
    /// build resolved. Null when the file is absent or unreadable, in which
    /// case the label falls back to its historical wording.
    /// </summary>
    private static string? ReadBrandName()
    {
        try
        {
            using var document = JsonDocument.Parse(
                File.ReadAllText(Path.Combine(BrandFolder, "branding.json")));
            // A missing, non-string or empty "name" yields null; GetString throws on a non-string
            // value, which the catch also turns into null.
            return document.RootElement.TryGetProperty("name", out var name)
                   && name.GetString() is { Length: > 0 } value
                ? value
                : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static void OpenApp()
    {
        // Shell execution hands the URL to the default browser; without it Process.Start would try
        // to run the URL as a file.
        if (Type.GetType("Mono.Runtime") is not null)
        {
            // Mono's shell execution gives up on a URL even where xdg-open stands, so there xdg-open is called itself.
            Process.Start("xdg-open", AppUrl);
            return;
        }

        Process.Start(new ProcessStartInfo(AppUrl) { UseShellExecute = true });
    }

    private static void Refresh(
        NotifyIcon notifyIcon,
        Icon running,
        Icon stopped,
        Icon unknown)
    {
        try
        {
            // The controller is opened fresh on every tick so a service installed or removed while
            // the tray runs is picked up.
            using var controller = new ServiceController(ServiceName);
            var status = controller.Status;
            // Every status other than Running, including the pending states, shows the red icon;
            // the tooltip carries the finer state.
            notifyIcon.Icon = status == ServiceControllerStatus.Running ? running : stopped;
            notifyIcon.Text = $"{ProductName} {Version} - {Describe(status)}";
        }
        catch (InvalidOperationException)
        {
            notifyIcon.Icon = unknown;
            notifyIcon.Text = $"{ProductName} {Version} - service not installed";
        }
        catch (Exception)
        {
            notifyIcon.Icon = unknown;
            notifyIcon.Text = $"{ProductName} {Version} - status unavailable";
        }
    }

    private static string Describe(ServiceControllerStatus status) => status switch
    {
        ServiceControllerStatus.Running => "running",
        ServiceControllerStatus.Stopped => "stopped",
        ServiceControllerStatus.StartPending => "starting...",
        ServiceControllerStatus.StopPending => "stopping...",
        ServiceControllerStatus.Paused => "paused",
        _ => status.ToString()
    };

    /// <summary>
    /// The app's own logo (branding/icon.ico, the active brand). Falls back
    /// to the build-time logo asset when the brand set omits one.
    /// </summary>
    private static Icon LoadLogo()
    {
        var brandIcon = Path.Combine(BrandFolder, "icon.ico");
        if (File.Exists(brandIcon))
        {
            try
            {
                // Requesting the small icon size picks the frame matching the tray, avoiding a
                // blurry downscale.
                return new Icon(brandIcon, SystemInformation.SmallIconSize);
            }
            catch (Exception)
            {
                // A corrupt brand icon falls through to the built-in logo.
            }
        }

        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("app-icon.ico")
            ?? throw new InvalidOperationException("The app logo is missing from this build.");
        return new Icon(stream, SystemInformation.SmallIconSize);
    }

    /// <summary>
    /// The logo recoloured for the tray: every ink pixel is tinted to the
    /// state colour while transparency is preserved. The green/red icon is
    /// the at-a-glance running/stopped signal.
    /// </summary>
    private static Icon BuildLogoIcon(Icon logo, Color ink)
    {
        using var source = new Bitmap(logo.ToBitmap());
        var rect = new Rectangle(0, 0, source.Width, source.Height);
        var data = source.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
        try
        {
            // The buffer spans whole rows including padding, four bytes per pixel in BGRA order.
            var bytes = new byte[Math.Abs(data.Stride) * data.Height];
            Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);

            for (var i = 0; i < bytes.Length; i += 4)
            {
                var alpha = bytes[i + 3];
                if (alpha == 0)
                {
                    // Fully transparent pixels keep their colour so the outline stays clean.
                    continue;
                }

                // The logo is near-monochrome, so in BGRA the darkest channel
                // gives the ink coverage; use it to tint only the ink, keeping
                // edges anti-aliased.
                var whitest = Math.Min(bytes[i], Math.Min(bytes[i + 1], bytes[i + 2]));
                // Dividing by 0.87 saturates early: a darkest channel of 33 or lower gives full
                // coverage (222/255/0.87 ≈ 1.0), while 128 gives about 0.57, so each channel lands
                // 57% of the way from white to the ink.
                var coverage = Math.Min(1.0, (255 - whitest) / 255.0 / 0.87);

                bytes[i] = (byte)(255 - coverage * (255 - ink.B));
                bytes[i + 1] = (byte)(255 - coverage * (255 - ink.G));
                bytes[i + 2] = (byte)(255 - coverage * (255 - ink.R));
            }

            // Alpha bytes are untouched, so the logo's transparency and anti-aliased edges carry
            // over.
            Marshal.Copy(bytes, 0, data.Scan0, bytes.Length);
        }
        finally
        {
            source.UnlockBits(data);
        }

        return Icon.FromHandle(source.GetHicon());
    }
}
