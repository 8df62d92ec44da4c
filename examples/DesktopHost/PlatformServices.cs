/*
 * Runs the desktop program's UI work and stands in for the device services that MAUI Essentials
 * would get from Windows. UiThread keeps one queue of actions, and its Run loop works through that
 * queue on the calling thread. Posts, dispatches, Invoke calls, timer ticks and awaits that resume
 * in its context all land in that queue. The instance must be built on the same thread that later
 * calls Run, because IsDispatchRequired compares against the thread captured at construction.
 * PlatformServices installs itself as each Essentials default through their static setters. It
 * keeps preferences in a JSON file, reports fixed device and screen values, and turns launches,
 * copies and speech into console lines. A file pick becomes a question passed to the ask callback.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text.Json;
using Microsoft.Maui.Dispatching;

namespace DesktopHost;

/// <summary>The one UI thread, as Windows gives an app: work posted from any thread runs here in turn,
/// and awaits on it come back to it.</summary>
public sealed class UiThread : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    /// <summary>
    /// A BlockingCollection is backed by a ConcurrentQueue by default, so work runs in the order it
    /// was added; an Add after Stop throws InvalidOperationException.
    /// </summary>
    private readonly BlockingCollection<Action> queue = [];
    /// <summary>
    /// Captured when the object is built, not when Run starts; if the two threads differed, a Send
    /// made on the loop thread would queue its work and then wait on itself.
    /// </summary>
    private readonly Thread thread = Thread.CurrentThread;

    /// <summary>Runs the queued work on this (the calling) thread until <see cref="Stop"/>.</summary>
    public void Run()
    {
        // Awaits inside queued work capture this context, so their continuations come back through
        // Post into this same queue.
        SetSynchronizationContext(this);
        // Blocks while the queue is empty, and ends only after Stop once every item already queued
        // has run.
        foreach (var work in queue.GetConsumingEnumerable())
        {
            // One failing item prints its innermost exception message and the loop goes on;
            // exceptions from async void work posted to this context also end here.
            try { work(); }
            catch (Exception e) { Console.WriteLine("! " + e.GetBaseException().Message); }
        }
    }

    /// <summary>
    /// Work already queued still runs before Run returns.
    /// </summary>
    public void Stop() => queue.CompleteAdding();

    /// <summary>
    /// Fire and forget: the caller gets nothing back when the callback finishes.
    /// </summary>
    public override void Post(SendOrPostCallback d, object? state) => queue.Add(() => d(state));
    public override void Send(SendOrPostCallback d, object? state)
    {
        // On the loop thread the callback runs inline, since queuing it and waiting there would
        // block the loop that has to run it; from any other thread Wait blocks until it is done
        // and rethrows a failure wrapped in an AggregateException.
        if (IsDispatchRequired) Invoke(() => d(state)).Wait();
        else d(state);
    }

    /// <summary>Runs the work on the UI thread and tells when it is done.</summary>
    public Task Invoke(Func<Task> work)
    {
        // Continuations run asynchronously, so code awaiting this task does not run inline inside
        // SetResult on the UI thread.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The async lambda is queued as an Action; the queue item returns at its first await, so
        // other queued work may run before the returned task completes.
        queue.Add(async () =>
        {
            // A failure goes to the returned task, not to the loop's console message.
            try { await work(); done.SetResult(); }
            catch (Exception e) { done.SetException(e); }
        });
        return done.Task;
    }

    /// <summary>
    /// A synchronous throw from work happens inside the awaited call, so it too faults the returned
    /// task.
    /// </summary>
    public Task Invoke(Action work) => Invoke(() => { work(); return Task.CompletedTask; });

    /// <summary>
    /// Every thread gets this same dispatcher.
    /// </summary>
    public IDispatcher? GetForCurrentThread() => this;
    public bool IsDispatchRequired => Thread.CurrentThread != thread;
    /// <summary>
    /// Always reports success.
    /// </summary>
    public bool Dispatch(Action action) { queue.Add(action); return true; }
    /// <summary>
    /// The delay runs off the UI thread and only then queues the action; true is returned before
    /// the action runs.
    /// </summary>
    public bool DispatchDelayed(TimeSpan delay, Action action) { _ = Task.Delay(delay).ContinueWith(_ => queue.Add(action)); return true; }
    public IDispatcherTimer CreateTimer() => new Timer(this);

    /// <summary>
    /// A dispatcher timer whose Tick is raised on the UI thread, driven by a thread-pool timer.
    /// </summary>
    private sealed class Timer(UiThread ui) : IDispatcherTimer
    {
        /// <summary>
        /// Null while stopped; IsRunning reads this.
        /// </summary>
        private System.Threading.Timer? timer;
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => timer is not null;
        public event EventHandler? Tick;

        public void Start()
        {
            // Restarting disposes any running timer first, so two never fire together.
            Stop();
            // Interval is read only here, so a later change to it takes effect on the next Start;
            // a non-repeating timer gets an infinite period and fires once.
            timer = new System.Threading.Timer(_ => ui.Dispatch(() =>
            {
                // A one-shot timer stops itself before raising Tick, so IsRunning is already false
                // inside the handler.
                if (!IsRepeating) Stop();
                Tick?.Invoke(this, EventArgs.Empty);
            }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop() { timer?.Dispose(); timer = null; }
    }
}

/// <summary>What Windows gives the app and plain .NET does not: settings kept in a file, an app folder,
/// the network state, the device and its screen, and opening files, links, the clipboard, speech and
/// the file picker - these last ones shown as lines, a chosen file typed as its path. Installed through
/// Essentials' own (internal) setters.</summary>
public sealed class PlatformServices : IPreferences, IFileSystem, IConnectivity, IDeviceInfo, IDeviceDisplay, IAppInfo,
    ILauncher, IClipboard, ITextToSpeech, IFilePicker
{
    /// <summary>
    /// Every value is held as a string and the whole map is written out on each change.
    /// </summary>
    private readonly Dictionary<string, string> settings;
    private readonly string settingsFile;
    private readonly Func<string, Task<string?>> ask;
    private string? clipboard;

    public PlatformServices(Func<string, Task<string?>> ask)
    {
        this.ask = ask;
        // SpecialFolderOption.Create makes the local application data folder if it is absent; the
        // app folder sits two levels below it.
        AppDataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Best", "Desktop");
        Directory.CreateDirectory(AppDataDirectory);
        settingsFile = Path.Combine(AppDataDirectory, "settings.json");
        // With no file the map starts empty, and a JSON null literal also yields an empty map;
        // malformed JSON throws from the constructor.
        settings = File.Exists(settingsFile) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(settingsFile)) ?? [] : [];
        Install(typeof(Preferences), "SetDefault");
        Install(typeof(FileSystem), "SetCurrent");
        Install(typeof(Connectivity), "SetCurrent");
        Install(typeof(DeviceInfo), "SetCurrent");
        Install(typeof(DeviceDisplay), "SetCurrent");
        Install(typeof(AppInfo), "SetCurrent");
        Install(typeof(Launcher), "SetDefault");
        Install(typeof(Clipboard), "SetDefault");
        Install(typeof(TextToSpeech), "SetDefault");
        Install(typeof(FilePicker), "SetDefault");
    }

    /// <summary>
    /// Finds the named static setter, public or not, and passes this instance to it; if no such
    /// method exists, the null-forgiving call throws.
    /// </summary>
    private void Install(Type type, string setter) =>
        type.GetMethod(setter, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(null, [this]);

    // IPreferences: one JSON file in the app folder.
    public bool ContainsKey(string key, string? sharedName = null) => settings.ContainsKey(key);
    /// <summary>
    /// sharedName is ignored by every preference member, so all names share one map.
    /// </summary>
    public void Remove(string key, string? sharedName = null) { settings.Remove(key); Save(); }
    public void Clear(string? sharedName = null) { settings.Clear(); Save(); }
    public void Set<T>(string key, T value, string? sharedName = null)
    {
        // DateTime is kept in the round-trip "O" format and everything else is kept in invariant
        // culture, so Set of 1.5 stores "1.5" whatever the machine's culture; a null value is
        // stored as an empty string.
        settings[key] = value is DateTime d ? d.ToString("O", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        Save();
    }
    /// <summary>
    /// A missing key gives the default; DateTime is parsed with RoundtripKind so its Kind survives,
    /// and other types convert to the underlying type of a Nullable, so "12" read as int? becomes
    /// 12.
    /// </summary>
    public T Get<T>(string key, T defaultValue, string? sharedName = null) =>
        !settings.TryGetValue(key, out var text) ? defaultValue
        : typeof(T) == typeof(DateTime) ? (T)(object)DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
        : (T)Convert.ChangeType(text, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture);
    /// <summary>
    /// Writes synchronously on every Set, Remove and Clear.
    /// </summary>
    private void Save() => File.WriteAllText(settingsFile, JsonSerializer.Serialize(settings));

    // IFileSystem
    public string CacheDirectory => AppDataDirectory;
    /// <summary>
    /// Set once in the constructor; the cache directory is this same folder.
    /// </summary>
    public string AppDataDirectory { get; }
    /// <summary>
    /// Package files are read from the program's base directory; a missing file throws from the
    /// call itself rather than faulting the returned task.
    /// </summary>
    public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));
    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));

    // IConnectivity: the machine's own network state.
    public NetworkAccess NetworkAccess => NetworkInterface.GetIsNetworkAvailable() ? NetworkAccess.Internet : NetworkAccess.None;
    /// <summary>
    /// Access counts as Internet whenever any interface is up, and the only profile ever reported
    /// is Ethernet.
    /// </summary>
    public IEnumerable<ConnectionProfile> ConnectionProfiles => [ConnectionProfile.Ethernet];
    /// <summary>
    /// Handlers are discarded, so this event never fires.
    /// </summary>
    public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged { add { } remove { } }

    // IDeviceInfo: a Windows 11 desktop.
    public string Model => Environment.MachineName;
    public string Manufacturer => string.Empty;
    public string Name => Environment.MachineName;
    public string VersionString => Version.ToString();
    /// <summary>
    /// A fixed build number, so VersionString reads "10.0.22631".
    /// </summary>
    public Version Version => new(10, 0, 22631);
    DevicePlatform IDeviceInfo.Platform => DevicePlatform.WinUI;
    public DeviceIdiom Idiom => DeviceIdiom.Desktop;
    public DeviceType DeviceType => DeviceType.Physical;

    // IDeviceDisplay: one full-HD screen.
    public bool KeepScreenOn { get; set; }
    /// <summary>
    /// A fixed landscape screen at density 1, whatever the real display is.
    /// </summary>
    public DisplayInfo MainDisplayInfo => new(1920, 1080, 1, DisplayOrientation.Landscape, DisplayRotation.Rotation0);
    public event EventHandler<DisplayInfoChangedEventArgs>? MainDisplayInfoChanged { add { } remove { } }

    // IAppInfo: the desktop program's own name and version.
    private static readonly AssemblyName Program = typeof(Best.Desktop.App).Assembly.GetName();
    /// <summary>
    /// Name and version come from the assembly holding Best.Desktop.App.
    /// </summary>
    public string PackageName => Program.Name!;
    string IAppInfo.Name => "Best";
    string IAppInfo.VersionString => Program.Version!.ToString(3);
    Version IAppInfo.Version => Program.Version!;
    public string BuildString => Program.Version!.Revision.ToString(CultureInfo.InvariantCulture);
    public void ShowSettingsUI() { }
    public AppTheme RequestedTheme => AppTheme.Light;
    public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;

    // ILauncher: what would open in the browser or a viewer is shown as a line.
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
    /// <summary>
    /// Prints instead of opening anything and always reports success.
    /// </summary>
    public Task<bool> OpenAsync(Uri uri) { Console.WriteLine("(opens " + uri + ")"); return Task.FromResult(true); }
    public Task<bool> OpenAsync(OpenFileRequest request) { Console.WriteLine("(opens " + request.File?.FullPath + ")"); return Task.FromResult(true); }
    public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);

    // IClipboard
    public bool HasText => clipboard is not null;
    /// <summary>
    /// Held only in this object and never shared with the system clipboard; HasText becomes true
    /// even for an empty string and false only for null.
    /// </summary>
    public Task SetTextAsync(string? text) { clipboard = text; Console.WriteLine("(copied " + text + ")"); return Task.CompletedTask; }
    public Task<string?> GetTextAsync() => Task.FromResult(clipboard);
    public event EventHandler<EventArgs>? ClipboardContentChanged { add { } remove { } }

    // ITextToSpeech: the text read aloud is shown.
    public Task<IEnumerable<Locale>> GetLocalesAsync() => Task.FromResult(Enumerable.Empty<Locale>());
    /// <summary>
    /// Options and the token are ignored, and the task is complete at once.
    /// </summary>
    public Task SpeakAsync(string text, SpeechOptions? options = null, CancellationToken cancelToken = default)
    {
        Console.WriteLine("(says " + text + ")");
        return Task.CompletedTask;
    }

    // IFilePicker: the person types the file's path.
    public async Task<FileResult?> PickAsync(PickOptions? options = null) =>
        await ask((options?.PickerTitle ?? "Choose a file") + " - type its path, or nothing to cancel:") is { Length: > 0 } path && File.Exists(path)
            ? new FileResult(Path.GetFullPath(path)) : null;
    /// <summary>
    /// PickAsync returns the full path only for a non-empty answer naming an existing file, and
    /// null for anything else; the multiple pick wraps that one file or returns an empty list.
    /// </summary>
    public async Task<IEnumerable<FileResult>> PickMultipleAsync(PickOptions? options = null) =>
        await PickAsync(options) is { } file ? [file] : [];
}
