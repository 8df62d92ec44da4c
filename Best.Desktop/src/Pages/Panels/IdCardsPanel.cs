/*
 * Shows one employee's ID card history under a collapsible header and lets the user run the next
 * allowed card step. When the host form reports a loaded record, LoadAsync fetches the history and
 * passes it to Show. Show rebuilds the summary line, the header badge, the step buttons and the
 * history table. Each button runs ActAsync, which asks its questions in dialogs, posts the step
 * and then reloads, so the screen always reflects the server's reply. Feedback from loading and
 * posting goes to one shared message label through Say.
 */
using System.Linq;
using System.Text.Json.Nodes;
using Best.ApiClient;
using Best.Mobile.Core;
using Best.Mobile.Core.Controls;
using Best.Mobile.Core.Model;
using Best.Mobile.Core.Pages;
using Best.Mobile.Core.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;

namespace Best.Desktop.Pages.Panels;

/// <summary>
/// The Employee tab's ID card history. The cards are dated rows with forward-only statuses: each step -
/// issue, report the main card lost, replace, issue a temporary card, receive the main card, deactivate -
/// asks its own questions and posts one case action.
/// </summary>
public sealed class IdCardsPanel : ContentView
{
    private readonly SessionService session;
    private readonly EntityForm form;
    private readonly Label summary, message;
    /// <summary>
    /// Emptied and refilled on every Show, so only the steps allowed by the latest history have
    /// buttons.
    /// </summary>
    private readonly FlexLayout actions;
    private readonly VerticalStackLayout history;
    private readonly Label badge;
    private readonly Border badgeBox;

    /// <summary>
    /// Set by Show to the first history entry whose status is "Active". It decides which steps are
    /// offered and supplies the card id when deactivating, so it is only as fresh as the last
    /// reload.
    /// </summary>
    private JsonObject? activeCard;

    public IdCardsPanel(SessionService session, EntityForm form)
    {
        this.session = session;
        this.form = form;
        summary = new Label { FontSize = 13, TextColor = BestTheme.TextStrong };
        actions = new FlexLayout { Wrap = Microsoft.Maui.Layouts.FlexWrap.Wrap };
        history = new VerticalStackLayout { Spacing = 2 };
        message = new Label { FontSize = 12, IsVisible = false };
        // The carried card is pinned on the panel's header bar too, so it reads whichever tab the user is on.
        badge = new Label { FontSize = 11, TextColor = Colors.White, Padding = new Thickness(7, 1) };
        badgeBox = new Border { StrokeThickness = 0, IsVisible = false, VerticalOptions = LayoutOptions.Center,
            StrokeShape = new RoundRectangle { CornerRadius = 9 }, Content = badge };

        // The body starts collapsed; only a tap on the header opens it.
        var body = new VerticalStackLayout { Spacing = 8, IsVisible = false, Children =
        {
            summary,
            actions,
            message,
            new ScrollView { Orientation = ScrollOrientation.Vertical, Content = history },
        } };
        var arrow = new Label { Text = "\uE76C", FontFamily = RoundButton.IconFont, FontSize = 11,
            TextColor = BestTheme.Primary, VerticalOptions = LayoutOptions.Center };
        var header = new HorizontalStackLayout { Spacing = 8, Children =
        {
            arrow,
            new Label { Text = "ID Cards", FontSize = 14, FontAttributes = FontAttributes.Bold, TextColor = BestTheme.TextStrong,
                VerticalOptions = LayoutOptions.Center },
            badgeBox,
        } };
        // Each tap flips the body's visibility and swaps the arrow glyph to match.
        header.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() =>
        {
            body.IsVisible = !body.IsVisible;
            arrow.Text = body.IsVisible ? "\uE70D" : "\uE76C";
        }) });
        Content = new Border { Stroke = BestTheme.CardBorder, StrokeThickness = 1, Padding = new Thickness(10, 8),
            StrokeShape = new RoundRectangle { CornerRadius = 6 }, Content = new VerticalStackLayout { Spacing = 6, Children = { header, body } } };
        // Kept hidden until LoadAsync finds that the form holds a saved record.
        IsVisible = false;
        // The history is loaded when the form opens a record (an empty name); a blank form (null) hides the panel.
        form.FieldChanged += async name => { if (string.IsNullOrEmpty(name)) await LoadAsync(); };
    }

    private async Task LoadAsync()
    {
        // The panel's visibility follows the record id on each load, so clearing the form also
        // hides the panel.
        IsVisible = form.RecordId is not null;
        if (form.RecordId is not { } id)
        {
            return;
        }
        try
        {
            // A reply that is not a JSON object is treated as empty, so the panel shows "No cards
            // yet." rather than failing.
            var json = await session.Api.GetJsonAsync($"api/v1/employees/{id}/id-cards") as JsonObject ?? new JsonObject();
            Show(json);
        }
        catch (ApiException ex)
        {
            Say(ex.FullMessage, true);
        }
    }

    /// <summary>
    /// True only for a JSON boolean true; a missing field, a null or a string such as "true" all
    /// count as false.
    /// </summary>
    private static bool On(JsonObject o, string name)
        => (o[name] as JsonValue)?.TryGetValue<bool>(out var value) == true && value;

    /// <summary>
    /// Gives an empty cell when the field is missing or cannot be read as a DateTime.
    /// </summary>
    private static string Date(JsonObject o, string name)
        => (o[name] as JsonValue)?.TryGetValue<DateTime>(out var value) == true ? Values.ShortDate(value) : string.Empty;

    private void Show(JsonObject data)
    {
        var cards = (data["history"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
        var carried = Values.Text(data, "activeCard");
        var pendingLost = Values.Text(data, "pendingLostCard");
        // If the history ever holds more than one Active card, the first in server order is
        // treated as carried.
        activeCard = cards.FirstOrDefault(c => Values.Text(c, "status") == "Active");
        var overdue = cards.FirstOrDefault(c => On(c, "overdue"));
        // For example, carried "A123" with a temporary active card and pendingLost "P9" reads
        // "Card carried now: A123 (temporary)   Main card P9 lost - waiting for its replacement."
        summary.Text = (carried.Length > 0 ? $"Card carried now: {carried} ({Values.Text(activeCard, "cardType").ToLowerInvariant()})" : "No active card.")
            + (pendingLost.Length > 0 ? $"   Main card {pendingLost} lost - waiting for its replacement." : string.Empty)
            + (overdue != null ? $"   Temporary card {Values.Text(overdue, "cardNumber")} is overdue." : string.Empty);
        // Badge priority is overdue, then lost main card, then the carried number. With none of
        // these the text is empty and the badge box is hidden below.
        badge.Text = overdue != null ? "temporary card overdue"
            : pendingLost.Length > 0 ? "main card lost" : carried;
        badgeBox.BackgroundColor = overdue != null || pendingLost.Length > 0 ? BestTheme.Danger : BestTheme.Primary;
        badgeBox.IsVisible = badge.Text.Length > 0;

        actions.Clear();
        // Taken together, these rules offer only "Issue card" when there is no card and no lost
        // report. After a lost report with no active card they offer "Issue temporary card" and
        // "Main card received". With a temporary card active while the main card is lost, they
        // offer "Main card received" and "Deactivate". Lost and replace are offered only while a
        // permanent card is active.
        var permanentOnHand = activeCard != null && Values.Text(activeCard, "cardType") == "Permanent";
        if (activeCard == null && pendingLost.Length == 0)
        {
            Add("Issue card", () => ActAsync("issue", "Card number", fee: true));
        }
        if (permanentOnHand)
        {
            Add("Report lost", () => ActAsync("report-lost", note: true));
            Add("Replace card", () => ActAsync("replace", "New card number", fee: true, reason: true, note: true));
        }
        if (pendingLost.Length > 0 && activeCard == null)
        {
            Add("Issue temporary card", () => ActAsync("temporary", "Temporary card number", returnBy: true));
        }
        if (pendingLost.Length > 0)
        {
            Add("Main card received", () => ActAsync("main-received", "New permanent card number", fee: true));
        }
        if (activeCard != null)
        {
            Add("Deactivate", () => ActAsync("deactivate", reason: true, note: true));
        }

        history.Clear();
        // The header names pair in order with the nine column widths set in Row.
        history.Add(Row(["Card No", "Type", "Issued", "Status", "Mapped to", "Return by", "Fee", "Ended", "Reason / note"], true));
        if (cards.Count == 0)
        {
            history.Add(new Label { Text = "No cards yet.", FontSize = 13, TextColor = BestTheme.TextMuted });
        }
        foreach (var card in cards)
        {
            // A card that covers another is labelled by that link first; the replaced card is
            // shown only when there is no covered one.
            var mapping = Values.Text(card, "coversCardNumber") is { Length: > 0 } covers ? $"covers {covers}"
                : Values.Text(card, "replacesCardNumber") is { Length: > 0 } replaces ? $"replaces {replaces}" : string.Empty;
            // The fee cell is filled only when the field reads as a decimal; otherwise it stays
            // blank.
            var fee = (card["replacementFee"] as JsonValue)?.TryGetValue<decimal>(out var f) == true ? Values.Money(f) : string.Empty;
            history.Add(Row(
            [
                Values.Text(card, "cardNumber"),
                Values.Text(card, "cardType"),
                Date(card, "issueDate"),
                Values.Text(card, "status") + (On(card, "overdue") ? " (overdue)" : string.Empty),
                mapping,
                Date(card, "returnBy"),
                fee,
                Date(card, "deactivatedDate"),
                string.Join(" - ", new[] { Values.Text(card, "deactivationReason"), Values.Text(card, "reasonNote") }.Where(x => x.Length > 0)),
            ], false));
        }
    }

    private void Add(string text, Func<Task> act)
    {
        var button = new Button { Text = text, HeightRequest = 34, CornerRadius = 6, Padding = new Thickness(12, 0), FontSize = 13,
            Margin = new Thickness(0, 0, 8, 6), BackgroundColor = Colors.Transparent, TextColor = BestTheme.Primary,
            BorderColor = BestTheme.Primary, BorderWidth = 1 };
        button.Command = new Command(async () => await act());
        actions.Add(button);
    }

    private static Grid Row(string[] cells, bool header)
    {
        // The columns have fixed widths, so every row lines up with the header row without shared
        // sizing.
        double[] widths = [110, 90, 95, 120, 120, 95, 90, 95, 200];
        var grid = new Grid { ColumnSpacing = 8, Padding = new Thickness(0, 3) };
        foreach (var width in widths)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition(width));
        }
        for (var i = 0; i < cells.Length; i++)
        {
            var label = new Label
            {
                Text = cells[i],
                FontSize = 12,
                MaxLines = 1,
                LineBreakMode = LineBreakMode.TailTruncation,
                FontAttributes = header ? FontAttributes.Bold : FontAttributes.None,
                TextColor = header ? BestTheme.TextMuted : BestTheme.TextStrong,
            };
            // Cells are cut to one line, so the tooltip carries the full text.
            ToolTipProperties.SetText(label, cells[i]);
            grid.Add(label, i, 0);
        }
        return grid;
    }

    /// <summary>
    /// Asks the step's questions (card number, date, return by, reason, note, fee), posts the action, then
    /// reloads the card history.
    /// </summary>
    private async Task ActAsync(string action, string? number = null, bool fee = false, bool reason = false, bool note = false, bool returnBy = false)
    {
        // With no saved record there is nothing to post against, so the step does nothing.
        if (form.RecordId is not { } id)
        {
            return;
        }
        // The prompts need the hosting page; without a window the step is dropped silently.
        var dialogs = Window?.Page;
        if (dialogs == null)
        {
            return;
        }
        var body = new JsonObject();
        if (number != null)
        {
            // Cancelling any required prompt ends the whole step, and nothing is posted.
            if (await dialogs.DisplayPromptAsync("ID card", number + ":") is not { } value)
            {
                return;
            }
            body["number"] = value.Trim();
        }
        // The date is always asked, prefilled with today.
        if (await dialogs.DisplayPromptAsync("ID card", "Date:", initialValue: DateEntry.Show(DateTime.Today)) is not { } date)
        {
            return;
        }
        // An unreadable date stops the step with an error message rather than sending a guess.
        if (!DateEntry.TryParse(date, relativeTo: null, today: DateTime.Today, value: out var parsed))
        {
            Say("That date is not a date.", true);
            return;
        }
        // Sent as year-month-day, independent of the user's culture.
        body["date"] = parsed.ToString("yyyy-MM-dd");
        // The return-by date is optional. Skip, a blank entry or an unreadable date simply leaves
        // the field out, without any message.
        if (returnBy && await dialogs.DisplayPromptAsync("ID card", "Return by (optional):", cancel: "Skip") is { Length: > 0 } by
            && DateEntry.TryParse(by, relativeTo: null, today: DateTime.Today, value: out var byDate))
        {
            body["returnBy"] = byDate.ToString("yyyy-MM-dd");
        }
        if (reason)
        {
            // A dismissed sheet (null) and the Cancel choice both abort the step.
            if (await dialogs.DisplayActionSheetAsync("Reason", "Cancel", null, "Lost", "Damaged", "Resigned", "Other") is not { } why || why == "Cancel")
            {
                return;
            }
            body["reason"] = why;
        }
        if (note && await dialogs.DisplayPromptAsync("ID card", "Note (optional; needed for Other):", cancel: "Skip") is { Length: > 0 } noted)
        {
            body["note"] = noted.Trim();
        }
        // The fee is parsed with the invariant culture, which accepts thousands separators, so
        // "1,250.50" becomes 1250.50. Unparseable input is dropped silently.
        if (fee && await dialogs.DisplayPromptAsync("ID card", "Replacement fee (optional):", cancel: "Skip", keyboard: Keyboard.Numeric) is { Length: > 0 } fees
            && decimal.TryParse(fees, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var amount))
        {
            body["fee"] = amount;
        }
        // Only deactivation names a card. It sends the id of the card that was active at the last
        // Show.
        if (action == "deactivate" && activeCard != null)
        {
            body["cardId"] = Values.Int(activeCard, "id");
        }
        try
        {
            // The server's reply names the affected card and its new status. The history is then
            // reloaded, so the buttons follow the new state.
            var json = await session.Api.PostJsonAsync($"api/v1/employees/{id}/id-cards/{action}", body) as JsonObject ?? new JsonObject();
            Say($"Card {Values.Text(json, "cardNumber")} - {Values.Text(json, "status")}.", false);
            await LoadAsync();
        }
        catch (ApiException ex)
        {
            Say(ex.FullMessage, true);
        }
    }

    /// <summary>
    /// Runs without being awaited, so it returns at once while a 7-second timer runs. When the
    /// timer ends, the label is hidden only if no newer message has replaced this text, so a later
    /// message is not cut short by an earlier timer.
    /// </summary>
    private async void Say(string text, bool error)
    {
        message.Text = text;
        message.TextColor = error ? BestTheme.Danger : BestTheme.Success;
        message.IsVisible = true;
        await Task.Delay(7000);
        if (message.Text == text)
        {
            message.IsVisible = false;
        }
    }
}
