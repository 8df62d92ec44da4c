using System.Reflection;
using Best.Desktop;
using DesktopHost;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Animations;
using Microsoft.Maui.Handlers;

// The desktop program on plain .NET, as Windows would start it: the platform services and one UI thread,
// MauiProgram.CreateMauiApp(), the App's window; then typed lines drive it (see Screen.Help).
var ui = new UiThread();
var screen = new Screen();
_ = new PlatformServices(screen.AskAsync);
DispatcherProvider.SetCurrent(ui);
typeof(MainThread).GetMethod("SetCustomImplementation", BindingFlags.Static | BindingFlags.NonPublic)!
    .Invoke(null, [new Func<bool>(() => !ui.IsDispatchRequired), new Action<Action>(work => ui.Dispatch(work))]);

_ = Task.Run(async () =>
{
    await ui.Invoke(() =>
    {
        var app = MauiProgram.CreateMauiApp();
        // What the platform gives: the app's services with its dialogs and animation clock, and a handler on
        // the application, its window and each page the window shows.
        var context = new MauiContext(new Services(app.Services, screen));
        var application = (Application)app.Services.GetRequiredService<IApplication>();
        application.Handler = new Native<IApplication>(context);
        var window = (Window)((IApplication)application).CreateWindow(new ActivationState(context));
        window.Handler = new Native<IWindow>(context);
        void Attach(Element e) { if (e is VisualElement { Handler: null } view) view.Handler = new Native<IView>(context); }
        window.DescendantAdded += (_, e) => Attach(e.Element);
        foreach (var element in window.GetVisualTreeDescendants().OfType<Element>())
            Attach(element);
        screen.Window = window;
        Console.WriteLine($"{window.Title} - a window of {window.Width}x{window.Height}. Type 'show' to see it, 'help' for the commands.");
    });
    while (Console.ReadLine() is { } line)
    {
        if (screen.Answer(line)) continue;
        if (line.Trim() is "quit" or "exit") break;
        try { await ui.Invoke(() => screen.RunAsync(line)); }
        catch (Exception e) { Console.WriteLine("! " + e.GetBaseException().Message); }
    }
    ui.Stop();
});
ui.Run();

namespace DesktopHost
{
    /// <summary>The app's services, with the host's dialogs as the platform's would be.</summary>
    sealed class Services(IServiceProvider app, Screen screen) : IKeyedServiceProvider
    {
        private readonly AnimationManager animations = new(new Ticker());

        public object? GetService(Type type) => type == typeof(IAnimationManager) ? animations : app.GetService(type);

        public object? GetKeyedService(Type type, object? key) =>
            type == typeof(Func<Page, AlertArguments, Task<bool>>) ? new Func<Page, AlertArguments, Task<bool>>(screen.AlertAsync)
            : type == typeof(Func<Page, ActionSheetArguments, Task<string?>>) ? new Func<Page, ActionSheetArguments, Task<string?>>(screen.ActionSheetAsync)
            : type == typeof(Func<Page, PromptArguments, Task<string?>>) ? new Func<Page, PromptArguments, Task<string?>>(screen.PromptAsync)
            : (app as IKeyedServiceProvider)?.GetKeyedService(type, key);

        public object GetRequiredKeyedService(Type type, object? key) =>
            GetKeyedService(type, key) ?? throw new InvalidOperationException($"No {type} under {key}.");
    }

    /// <summary>The screen's frame clock for animations: a tick every 16 ms on the UI thread.</summary>
    sealed class Ticker : ITicker
    {
        private System.Threading.Timer? timer;
        public bool IsRunning => timer is not null;
        public bool SystemEnabled => true;
        public int MaxFps { get; set; } = 60;
        public Action? Fire { get; set; }
        public void Start() => timer ??= new(_ => Application.Current?.Dispatcher.Dispatch(() => Fire?.Invoke()), null, 16, 16);
        public void Stop() { timer?.Dispose(); timer = null; }
    }

    /// <summary>The handler each element has on a platform, with nothing native behind it: it makes the element
    /// live (loaded, its page's dialogs shown), lays it out, and finishes each navigation at once.</summary>
    sealed class Native<T> : ElementHandler<T, object>, IViewHandler where T : class, IElement
    {
        public Native(IMauiContext context) : base(new PropertyMapper<T, Native<T>>(), new CommandMapper<T, Native<T>>
        {
            [nameof(IStackNavigation.RequestNavigation)] = (_, view, request) =>
                ((IStackNavigation)view).NavigationFinished(((NavigationRequest)request!).NavigationStack),
            // One element holds the focus at a time.
            [nameof(IView.Focus)] = (_, view, request) =>
            {
                if (focused != view && focused is not null) focused.IsFocused = false;
                (focused = (IView)view).IsFocused = true;
                ((FocusRequest)request!).TrySetResult(true);
            },
            [nameof(IView.Unfocus)] = (_, view, _) => { if (focused == view) { focused = null; ((IView)view).IsFocused = false; } },
        }) => SetMauiContext(context);

        private static IView? focused;

        protected override object CreatePlatformElement() => new();

        // IViewHandler: as a platform view does, a layout measures and arranges its children through the
        // cross-platform layout; anything else is the size it asks for.
        public new IView? VirtualView => base.VirtualView as IView;
        public bool HasContainer { get; set; }
        public object? ContainerView => null;

        public Size GetDesiredSize(double widthConstraint, double heightConstraint)
        {
            var size = VirtualView is ICrossPlatformLayout layout ? layout.CrossPlatformMeasure(widthConstraint, heightConstraint)
                : new(Math.Max(0, VirtualView?.Width ?? 0), Math.Max(0, VirtualView?.Height ?? 0));
            // A size is never endless, even where the room is.
            return new(double.IsFinite(size.Width) ? size.Width : 0, double.IsFinite(size.Height) ? size.Height : 0);
        }

        public void PlatformArrange(Rect frame)
        {
            if (double.IsFinite(frame.Width) && double.IsFinite(frame.Height))
                (VirtualView as ICrossPlatformLayout)?.CrossPlatformArrange(new Rect(Point.Zero, frame.Size));
        }
    }
}
