/*
 * Configures the desktop app: light theme, one centered window opening on the login page, and a
 * return to login whenever the session signs out.
 */
using System;
using Best.Mobile.Core.Services;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Best.Mobile.Core.Pages;

namespace Best.Desktop
{
    public sealed class App : Application
    {
        private readonly SessionService session;
        private readonly IServiceProvider services;

        public App(SessionService session, IServiceProvider services)
        {
            UserAppTheme = AppTheme.Light;
            this.session = session;
            this.services = services;
            // Page changes must run on the main thread, so the swap is posted there.
            session.SignedOut += (_, _) => MainThread.BeginInvokeOnMainThread(ShowLogin);
            SyncNotifier.Attach(session);
        }

        protected override Window CreateWindow(IActivationState? activationState)
        {
            var display = DeviceDisplay.Current.MainDisplayInfo;
            // Density, floored at 1, converts pixels to device-independent units.
            var screenW = display.Width / Math.Max(display.Density, 1.0);
            var screenH = display.Height / Math.Max(display.Density, 1.0);
            // Caps size while keeping margins: a 1366-wide screen at density 1 gives min(1100,
            // 1326) = 1100.
            var width = Math.Min(1100, screenW - 40);
            var height = Math.Min(780, screenH - 80);
            return new Window(new NavigationPage(new Pages.LoginPage(session, services)))
            {
                Title = "Best",
                Width = width,
                Height = height,
                X = Math.Max(0, (screenW - width) / 2),
                Y = Math.Max(0, (screenH - height) / 2 - 20),
                MinimumWidth = 480,
                MinimumHeight = 560
            };
        }

        public void ShowLogin()
        {
            // Only the first window is replaced; before any window exists, nothing happens.
            if (Windows.Count > 0)
                Windows[0].Page = new NavigationPage(new Pages.LoginPage(session, services));
        }
    }
}
