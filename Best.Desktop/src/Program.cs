/*
 * Builds the desktop MAUI app with its feature modules and a shared session service, and shows a
 * prompt for unexpected errors. ErrorPrompt can be called from any thread. It posts the alert to
 * the main thread and uses an atomic flag so that only one prompt is open at a time.
 */
using System;
using System.Linq;
using System.Threading;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;
using Best.Desktop.Collaboration;
using Best.Mobile.Accounting;
using Best.Mobile.Contracting;
using Best.Mobile.Core.Controls;
using Best.Mobile.HumanResource;
using Best.Mobile.Core.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Hosting;

namespace Best.Desktop
{
    // Shows at most one prompt at a time for an unexpected error, letting the user stay on the
    // current screen or go back to the sign-in page.
    public static class ErrorPrompt
    {
        // Location shown to the user for the error details.
        private const String LogPath = @"%LocalAppData%\Best\desktop-errors.log";
        /// <summary>
        /// 1 while a prompt is pending or open, 0 otherwise; it is only changed through
        /// Interlocked.
        /// </summary>
        private static Int32 showing;

        public static void Show(Exception error)
        {
            // Exchange sets the flag and returns its old value, so a second error arriving during
            // a prompt is dropped rather than queued.
            if (Interlocked.Exchange(ref showing, 1) == 1) return;
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                // Failures are swallowed and the flag is cleared in finally, including on the
                // early return, so a later error can prompt again.
                try
                {
                    var host = Application.Current?.Windows.FirstOrDefault()?.Page;
                    if (host is null) return;
                    // A null error gives "Unknown error"; otherwise the innermost exception's
                    // message is shown.
                    var detail = (error?.GetBaseException().Message ?? "Unknown error").Trim();
                    var toLogin = await host.DisplayAlertAsync(
                        "Something went wrong",
                        detail + "\n\nYour saved work is safe. Continue to stay on this screen, or Reset to start again from the sign-in page.\n(Details: " + LogPath + ")",
                        "Reset", "Continue");
                    // The alert returns true for the accept button, "Reset".
                    if (toLogin && Application.Current is App app) app.ShowLogin();
                }
                catch { }
                finally { Interlocked.Exchange(ref showing, 0); }
            });
        }
    }

    public static class MauiProgram
    {
        public static MauiApp CreateMauiApp()
        {
            var builder = MauiApp.CreateBuilder(true)
                .UseMauiApp<App>()
                .UseBestContracting()
                .UseBestHumanResource()
                .UseBestAccounting()
                .UseBestCollaboration();
            Borderless.ApplyEverywhere();
            // One SessionService instance is shared across the whole app.
            builder.Services.AddSingleton<SessionService>();
            return builder.Build();
        }
    }
}
