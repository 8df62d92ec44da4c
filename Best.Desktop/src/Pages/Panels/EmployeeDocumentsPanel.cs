/*
 * Lists an employee's identity documents under the Employee tab and adds new ones. Each time a
 * record is opened or the form is cleared, it fetches the list from the server and builds one row
 * per document. Any row with an attached file gets a tap link to download and open it. Adding
 * walks the user through a chain of dialogs (kind, number, two optional dates, remarks, optional
 * file) and gathers them into form fields. It posts the fields with the file, then reloads the
 * list. API errors show in a message line that clears itself.
 */
using System.Globalization;
using Best.Api.Contracts;
using Best.ApiClient;
using Best.Mobile.Core;
using Best.Mobile.Core.Model;
using Best.Mobile.Core.Pages;
using Best.Mobile.Core.Services;
using Microsoft.Maui.Controls.Shapes;

namespace Best.Desktop.Pages.Panels;

/// <summary>
/// The Employee tab's identity documents - Aadhaar, PAN, passport, driving licence, certificates - as the
/// server lists them (numbers masked for a role that may not read them), with a scanned copy to open, and
/// a new document added by a few questions and an optional file. A single-valued kind replaces the
/// current one on the server.
/// </summary>
public sealed class EmployeeDocumentsPanel : ContentView
{
    // The server's document kinds and how they read.
    private static readonly (string Type, string Label)[] Kinds =
    [
        ("Photo", "Photo"), ("Certificate", "Certificate"), ("BankDetails", "Bank details copy"), ("Aadhaar", "Aadhaar copy"),
        ("Pan", "PAN copy"), ("DrivingLicence", "Driving licence"), ("Passport", "Passport copy"), ("ExperienceCertificate", "Experience certificate"),
    ];

    private readonly SessionService session;
    private readonly EntityForm form;
    /// <summary>
    /// Rebuilt from scratch on each load.
    /// </summary>
    private readonly VerticalStackLayout rows = new() { Spacing = 2 };
    private readonly Label message = new() { FontSize = 12, IsVisible = false };

    public EmployeeDocumentsPanel(SessionService session, EntityForm form)
    {
        this.session = session;
        this.form = form;
        var add = new Button { Text = "Add document", HeightRequest = 32, CornerRadius = 6, Padding = new Thickness(12, 0), FontSize = 13,
            HorizontalOptions = LayoutOptions.Start, BackgroundColor = Colors.Transparent, TextColor = BestTheme.Primary,
            BorderColor = BestTheme.Primary, BorderWidth = 1, Command = new Command(async () => await AddAsync()) };
        Content = new Border { Stroke = BestTheme.CardBorder, StrokeThickness = 1, Padding = new Thickness(10, 8),
            StrokeShape = new RoundRectangle { CornerRadius = 6 }, Content = new VerticalStackLayout { Spacing = 6, Children =
            {
                new Label { Text = "Documents", FontSize = 14, FontAttributes = FontAttributes.Bold, TextColor = BestTheme.TextStrong },
                add, message, rows,
            } } };
        IsVisible = false;
        // An empty name is a record opened, null the form cleared for a new one.
        form.FieldChanged += async name => { if (string.IsNullOrEmpty(name)) await LoadAsync(); };
    }

    private async Task LoadAsync()
    {
        // Cleared before the fetch so a reload never doubles the rows; with no saved employee,
        // nothing is requested.
        IsVisible = form.RecordId > 0;
        rows.Clear();
        if (!IsVisible) return;
        try
        {
            var list = await session.Api.GetAsync<EmployeeDocumentsDto>($"api/v1/employees/{form.RecordId}/documents");
            if (list.Documents.Count == 0)
                rows.Add(new Label { Text = "No documents yet.", FontSize = 13, TextColor = BestTheme.TextMuted });
            foreach (var d in list.Documents)
                rows.Add(Row(d));
        }
        catch (ApiException ex) { Say(ex.FullMessage, true); }
    }

    private View Row(EmployeeDocumentDto d)
    {
        // Validity and expiry text appear only when present. The expiry wording is added just for
        // Expired and ExpiringSoon, and a replaced document is marked as such.
        var text = Values.Join("  ", d.TypeLabel, d.Number, d.ValidUntil is { } until ? "valid until " + Values.ShortDate(until) : null,
            d.Expiry is "Expired" or "ExpiringSoon" ? Values.ChoiceText(d.Expiry) : null, d.IsSuperseded ? "(replaced)" : null, d.Remarks);
        // The colour rule checks replacement first, so a replaced document reads muted even when
        // expired; only a current expired one is red.
        var row = new HorizontalStackLayout { Spacing = 10, Children =
        {
            new Label { Text = text, FontSize = 13, VerticalOptions = LayoutOptions.Center,
                TextColor = d.IsSuperseded ? BestTheme.TextMuted : d.Expiry == "Expired" ? BestTheme.Danger : BestTheme.TextStrong },
        } };
        // Documents without a file get no link; the link shows the file name or "Open".
        if (d.HasFile)
        {
            var open = new Label { Text = d.FileName ?? "Open", FontSize = 13, TextColor = BestTheme.Primary,
                TextDecorations = TextDecorations.Underline, VerticalOptions = LayoutOptions.Center };
            open.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () => await OpenAsync(d)) });
            row.Add(open);
        }
        return row;
    }

    private async Task OpenAsync(EmployeeDocumentDto d)
    {
        try
        {
            // Files are fetched by document id, not employee id; the name document-{id} is used
            // when the server sends none.
            var (bytes, name) = await session.Api.DownloadAsync($"api/v1/employees/documents/{d.Id}/file", d.FileName ?? $"document-{d.Id}");
            var (path, error) = await DownloadsFolder.SaveAsync(Window?.Page, bytes, name);
            if (path is null) Say(error ?? "The file could not be saved.", true);
            else await Launcher.Default.OpenAsync(new OpenFileRequest("Best", new ReadOnlyFile(path)));
        }
        catch (ApiException ex) { Say(ex.FullMessage, true); }
    }

    /// <summary>Asks the kind, number, dates and remarks, then offers a file, and posts the document.</summary>
    private async Task AddAsync()
    {
        // Needs a saved employee and a page to show the dialogs on.
        if (form.RecordId is not { } id || Window?.Page is not { } dialogs)
            return;
        // The action sheet hands back the pressed button's text, so Cancel yields a label with no
        // matching kind. The default tuple's null Type then ends the add, just like a dismissal.
        if (await dialogs.DisplayActionSheetAsync("Kind of document", "Cancel", null, Kinds.Select(k => k.Label).ToArray()) is not { } label
            || Kinds.FirstOrDefault(k => k.Label == label).Type is not { } type)
            return;
        // A cancelled prompt gives null and stops; an empty answer is still posted as the number.
        if (await dialogs.DisplayPromptAsync(label, "Number:") is not { } number)
            return;
        List<KeyValuePair<string, string>> fields = [new("type", type), new("number", number.Trim())];
        foreach (var (field, question) in new[] { ("issueDate", "Issued on (optional):"), ("validUntil", "Valid until (optional):") })
        {
            // Skip or an empty answer leaves the date out. An answer that does not parse ends the
            // whole add with an error, and nothing is posted.
            if (await dialogs.DisplayPromptAsync(label, question, cancel: "Skip") is { Length: > 0 } typed)
            {
                if (!DateEntry.TryParse(typed, relativeTo: null, today: DateTime.Today, value: out var date))
                {
                    Say("That date is not a date.", true);
                    return;
                }
                // Sent in ISO form whatever the culture, so 5 March 2025 goes as 2025-03-05.
                fields.Add(new(field, date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
            }
        }
        if (await dialogs.DisplayPromptAsync(label, "Remarks (optional):", cancel: "Skip") is { Length: > 0 } remarks)
            fields.Add(new("remarks", remarks.Trim()));
        (byte[], string)? file = null;
        // Declining, or cancelling the picker, posts the document without a file.
        if (await dialogs.DisplayAlertAsync(label, "Attach a scanned copy (PDF or picture)?", "Choose file", "No file")
            && await FilePicker.Default.PickAsync(new PickOptions { PickerTitle = label }) is { } picked)
            file = (await File.ReadAllBytesAsync(picked.FullPath), picked.FileName);
        try
        {
            await session.Api.PostFormAsync($"api/v1/employees/{id}/documents", fields, file);
            Say(label + " added.", false);
            // Reloaded so the new row appears, along with any older document the server has marked
            // replaced.
            await LoadAsync();
        }
        catch (ApiException ex) { Say(ex.FullMessage, true); }
    }

    private async void Say(string text, bool error)
    {
        message.Text = text;
        message.TextColor = error ? BestTheme.Danger : BestTheme.Success;
        message.IsVisible = true;
        await Task.Delay(7000);
        // Hides only if no newer message has taken its place in the meantime.
        if (message.Text == text) message.IsVisible = false;
    }
}
