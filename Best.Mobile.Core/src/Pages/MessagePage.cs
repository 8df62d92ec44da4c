using Best.Mobile.Core.Services;

namespace Best.Mobile.Core.Pages;

/// <summary>A screen that says something rather than doing something (sent, or empty).</summary>
public sealed class MessagePage : PageBase
{
    /// <summary>
    /// Built with the back button on and the clock off, with the message as its whole body and
    /// nothing to act on.
    /// </summary>
    public MessagePage(SessionService session, string path, string message)
        : base(session, path, showBack: true)
    {
        SetBody(new Microsoft.Maui.Controls.Label
        {
            Text = message,
            FontSize = 15,
            TextColor = BestTheme.TextMuted,
            Margin = new Microsoft.Maui.Thickness(20, 30),
            HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.Center,
        });
    }
}
