/*
 * Fakes, for MAUI Essentials under plain .NET, what a device would supply: preferences, an app
 * folder, connectivity, device and display details, app info and a UI dispatcher. The constructor
 * creates a temporary app folder. It then registers this one object as the current implementation
 * behind each Essentials static facade, using reflection on their setters, and as the dispatcher
 * provider. Preferences live in an in-memory dictionary owned by the instance. The network state
 * is a settable property. Dispatched work runs on the caller's thread.
 */
using System.Reflection;
using Microsoft.Maui.Dispatching;

namespace Mobile.Tests;

/// <summary>What a phone or Windows gives MAUI and plain .NET does not: settings, an app folder, a
/// network state, the device's platform and screen, the app's version and a UI dispatcher. Installed afresh for each test through
/// Essentials' own (internal) setters.</summary>
public sealed class Device : IPreferences, IFileSystem, IConnectivity, IDeviceInfo, IDeviceDisplay, IAppInfo, IDispatcherProvider, IDispatcher
{
    /// <summary>
    /// Values are stored boxed, and Get casts them back with (T). Reading a key as a different type
    /// from the one it was written as therefore throws InvalidCastException. The sharedName
    /// argument is ignored everywhere, so all shared stores use this one dictionary.
    /// </summary>
    private readonly Dictionary<string, object?> settings = [];

    public Device()
    {
        // Each Device gets a new temporary directory, which also serves as CacheDirectory.
        AppDataDirectory = Directory.CreateTempSubdirectory("best-mobile-").FullName;
        // Preferences is registered through "SetDefault", while the other facades use
        // "SetCurrent".
        Install(typeof(Preferences), "SetDefault", this);
        Install(typeof(FileSystem), "SetCurrent", this);
        Install(typeof(Connectivity), "SetCurrent", this);
        Install(typeof(DeviceInfo), "SetCurrent", this);
        Install(typeof(DeviceDisplay), "SetCurrent", this);
        Install(typeof(AppInfo), "SetCurrent", this);
        // DispatcherProvider's setter is reached directly, without reflection.
        DispatcherProvider.SetCurrent(this);
    }

    /// <summary>
    /// Finds the static setter whether it is public or not. If the name is absent, the
    /// null-forgiving call throws NullReferenceException.
    /// </summary>
    private static void Install(Type type, string setter, object value) =>
        type.GetMethod(setter, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(null, [value]);

    /// <summary>
    /// Defaults to Internet. A test can assign another value to make Essentials report a different
    /// network state.
    /// </summary>
    public NetworkAccess NetworkAccess { get; set; } = NetworkAccess.Internet;

    // IPreferences
    public bool ContainsKey(string key, string? sharedName = null) => settings.ContainsKey(key);
    public void Remove(string key, string? sharedName = null) => settings.Remove(key);
    public void Clear(string? sharedName = null) => settings.Clear();
    public void Set<T>(string key, T value, string? sharedName = null) => settings[key] = value;
    /// <summary>
    /// A missing key returns the caller's default without storing it.
    /// </summary>
    public T Get<T>(string key, T defaultValue, string? sharedName = null) => settings.TryGetValue(key, out var v) ? (T)v! : defaultValue;

    // IFileSystem
    public string CacheDirectory => AppDataDirectory;
    public string AppDataDirectory { get; }
    /// <summary>
    /// The app has no packaged files, so any attempt to open one fails.
    /// </summary>
    public Task<Stream> OpenAppPackageFileAsync(string filename) => throw new FileNotFoundException(filename);
    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(false);

    // IConnectivity
    public IEnumerable<ConnectionProfile> ConnectionProfiles => [ConnectionProfile.Ethernet];
    /// <summary>
    /// The accessors do nothing, so connectivity-change handlers are never called.
    /// </summary>
    public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged { add { } remove { } }

    // IDeviceInfo: a desktop that is not Windows.
    public string Model => "test";
    public string Manufacturer => "test";
    public string Name => "test";
    public string VersionString => "1.0";
    public Version Version => new(1, 0);
    /// <summary>
    /// The platform is Unknown with a Desktop idiom, so code that branches on Windows, Android or
    /// iOS takes none of those paths.
    /// </summary>
    public DevicePlatform Platform => DevicePlatform.Unknown;
    public DeviceIdiom Idiom => DeviceIdiom.Desktop;
    public DeviceType DeviceType => DeviceType.Virtual;

    // IDeviceDisplay: one full-HD screen.
    public bool KeepScreenOn { get; set; }
    /// <summary>
    /// 1920 by 1080 pixels at density 1, landscape and unrotated.
    /// </summary>
    public DisplayInfo MainDisplayInfo => new(1920, 1080, 1, DisplayOrientation.Landscape, DisplayRotation.Rotation0);
    public event EventHandler<DisplayInfoChangedEventArgs>? MainDisplayInfoChanged { add { } remove { } }

    // IAppInfo
    public string PackageName => "test";
    /// <summary>
    /// IDeviceInfo and IAppInfo both declare Name, VersionString and Version, so the app's values
    /// are given as explicit implementations. The app's version string is "1.0.0", while the
    /// device's is "1.0".
    /// </summary>
    string IAppInfo.Name => "test";
    string IAppInfo.VersionString => "1.0.0";
    Version IAppInfo.Version => new(1, 0);
    public string BuildString => "1";
    public void ShowSettingsUI() { }
    public AppTheme RequestedTheme => AppTheme.Light;
    public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;

    // The UI dispatcher runs work where it is asked for.
    public IDispatcher? GetForCurrentThread() => this;
    /// <summary>
    /// Because this is false, callers that check it run their UI work inline.
    /// </summary>
    public bool IsDispatchRequired => false;
    /// <summary>
    /// Runs the action at once on the calling thread and reports it as accepted.
    /// </summary>
    public bool Dispatch(Action action) { action(); return true; }
    /// <summary>
    /// Returns at once. The action later runs on a thread-pool continuation, not on the caller's
    /// thread.
    /// </summary>
    public bool DispatchDelayed(TimeSpan delay, Action action) { _ = Task.Delay(delay).ContinueWith(_ => action()); return true; }
    public IDispatcherTimer CreateTimer() => throw new NotSupportedException();
}
