/*
 * Shows and changes the scanned copy of the purchase bill open in an EntityForm. The panel listens
 * to the form's FieldChanged event. When a record is opened or the form is cleared, it reads
 * hasDocument and documentFileName from the loaded record to set its label and buttons. Attaching
 * posts the picked file to the bill's document endpoint and shows the returned file name. Opening
 * downloads the file, saves it and hands it to the system's default app.
 */
using System.Text.Json.Nodes;
using Best.ApiClient;
using Best.Mobile.Core;
using Best.Mobile.Core.Model;
using Best.Mobile.Core.Pages;
using Best.Mobile.Core.Services;
using Microsoft.Maui.Controls.Shapes;

namespace Best.Desktop.Pages.Panels;

/// <summary>
/// The purchase bill's scanned copy: attach (or replace) it from a file - a PDF or picture of at most
/// 10 MB, which the server checks - or open the one attached from the Downloads folder. A bill the
/// server has not saved yet has no scan.
/// </summary>
public sealed class BillScanPanel : ContentView
{
    private readonly SessionService session;
    private readonly EntityForm form;
    private readonly Label state, message;
    private readonly Button open;

    public BillScanPanel(SessionService session, EntityForm form)
    {
        this.session = session;
        this.form = form;
        state = new Label { FontSize = 13, TextColor = BestTheme.TextStrong, VerticalOptions = LayoutOptions.Center };
        message = new Label { FontSize = 12, IsVisible = false };
        open = Action("Open scan", OpenAsync);
        Content = new Border { Stroke = BestTheme.CardBorder, StrokeThickness = 1, Padding = new Thickness(10, 8),
            StrokeShape = new RoundRectangle { CornerRadius = 6 }, Content = new VerticalStackLayout { Spacing = 6, Children =
            {
                new Label { Text = "Scanned copy", FontSize = 14, FontAttributes = FontAttributes.Bold, TextColor = BestTheme.TextStrong },
                new HorizontalStackLayout { Spacing = 8, Children = { state, Action("Attach scan", AttachAsync), open } },
                message,
            } } };
        // Hidden until a record is shown, since Show decides visibility.
        IsVisible = false;
        // An empty name is a record opened, null the form cleared for a new one.
        form.FieldChanged += name => { if (string.IsNullOrEmpty(name)) Show(Values.Bool(form.LoadedRecord, "hasDocument"), Values.Text(form.LoadedRecord, "documentFileName")); };
    }

    private void Show(bool attached, string fileName)
    {
        // A RecordId of 0 or none is a bill not yet saved, which has no place to attach a scan.
        IsVisible = form.RecordId > 0;
        state.Text = attached ? fileName : "No scan attached.";
        open.IsVisible = attached;
    }

    private Button Action(string text, Func<Task> act) => new()
    {
        Text = text, HeightRequest = 32, CornerRadius = 6, Padding = new Thickness(12, 0), FontSize = 13,
        BackgroundColor = Colors.Transparent, TextColor = BestTheme.Primary, BorderColor = BestTheme.Primary, BorderWidth = 1,
        Command = new Command(async () => await act()),
    };

    private async Task AttachAsync()
    {
        // Returns silently when there is no saved bill or when the picker is cancelled.
        if (form.RecordId is not { } id || await FilePicker.Default.PickAsync(new PickOptions { PickerTitle = "The bill's scan (PDF or picture)" }) is not { } picked)
            return;
        try
        {
            var bytes = await File.ReadAllBytesAsync(picked.FullPath);
            // The whole file is read into memory and sent as a form upload with no other fields;
            // the reply's documentFileName becomes the shown name.
            var saved = await session.Api.PostFormAsync($"api/v1/purchase-bills/{id}/document", [], (bytes, picked.FileName)) as JsonObject;
            Show(true, Values.Text(saved, "documentFileName"));
            Say("Scan attached.", false);
        }
        catch (ApiException ex) { Say(ex.FullMessage, true); }
    }

    private async Task OpenAsync()
    {
        if (form.RecordId is not { } id)
            return;
        try
        {
            // The second argument is the name used when the server gives none.
            var (bytes, name) = await session.Api.DownloadAsync($"api/v1/purchase-bills/{id}/document", $"bill-{id}-scan");
            var (path, error) = await DownloadsFolder.SaveAsync(Window?.Page, bytes, name);
            if (path is null) Say(error ?? "The scan could not be saved.", true);
            else await Launcher.Default.OpenAsync(new OpenFileRequest("Best", new ReadOnlyFile(path)));
        }
        catch (ApiException ex) { Say(ex.FullMessage, true); }
    }

    private async void Say(string text, bool error)
    {
        message.Text = text;
        message.TextColor = error ? BestTheme.Danger : BestTheme.Success;
        message.IsVisible = true;
        // After seven seconds the message hides only if no newer one has replaced it. A second
        // message shown three seconds after the first stays visible when the first delay ends.
        await Task.Delay(7000);
        if (message.Text == text) message.IsVisible = false;
    }
}
