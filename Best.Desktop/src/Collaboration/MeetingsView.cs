/*
 * Shows the signed-in user's meetings as cards and holds a hidden form for scheduling a new
 * meeting or editing one. When the view loads, it fetches the people who can be invited and the
 * project links, then the meeting list. OpenForm fills the form from a meeting or from defaults
 * and records editingId. SaveAsync checks the form, sends it with that id and rebuilds the list.
 * Replying, cancelling and starting an instant meeting each call the API and report the result in
 * the banner.
 */
using Best.Api.Contracts;
using Best.Mobile.Core;
using Best.Mobile.Core.Controls;
using Best.Mobile.Core.Pages;
using Best.Mobile.Core.Services;

namespace Best.Desktop.Collaboration;

/// <summary>
/// Meetings: schedule one, invite people or any e-mail address, attach a
/// project, and rooms for instant meetings.
/// </summary>
public sealed class MeetingsView : ContentView
{
    /// <summary>
    /// Choices for the Reminder drop-down. OpenForm and SaveAsync fall back to 10 minutes, which is
    /// in this list, so a new meeting starts with a reminder selected.
    /// </summary>
    private static readonly Reminder[] Reminders =
    [
        new(0, "No reminder"),
        new(5, "5 minutes before"),
        new(10, "10 minutes before"),
        new(15, "15 minutes before"),
        new(30, "30 minutes before"),
        new(60, "1 hour before")
    ];

    /// <summary>
    /// Minutes is the value sent to the API, and Text is what the drop-down shows through its
    /// DisplayText.
    /// </summary>
    private sealed record Reminder(int Minutes, string Text);

    /// <summary>A meeting link, labelled for the "About" drop-down.</summary>
    private sealed record LinkChoice(MeetingLinkDto Link)
    {
        /// <summary>
        /// The about drop-down shows items through ToString, so each link appears as its Kind and
        /// Text joined by a colon.
        /// </summary>
        public override string ToString() => $"{Link.Kind}: {Link.Text}";
    }

    private readonly SessionService session;
    private readonly Label banner;
    private readonly VerticalStackLayout list;

    // The form for scheduling.
    private readonly Border formCard;
    private readonly Label formTitle;
    private readonly Entry titleBox;
    private readonly DateBox startDate;
    private readonly TimePicker startTime;
    private readonly DateBox endDate;
    private readonly TimePicker endTime;
    private readonly PeoplePicker invite;
    private readonly Entry guests;
    private readonly TypeaheadComboBox about;
    private readonly TypeaheadComboBox reminder;
    private readonly Editor notes;
    private readonly Label formError;
    private readonly Button save;
    /// <summary>
    /// Set by OpenForm to the edited meeting's Id, or to 0 for a new one. SaveAsync passes it
    /// unchanged to SaveMeetingAsync.
    /// </summary>
    private int editingId;
    /// <summary>
    /// Starts empty so the invite picker has a list before LoadAsync replaces it with the fetched
    /// people.
    /// </summary>
    private IReadOnlyList<PersonDto> people = [];

    public MeetingsView(SessionService session)
    {
        this.session = session;
        banner = CollabUi.Banner();
        list = new VerticalStackLayout { Spacing = 8 };

        formTitle = CollabUi.Heading("New meeting");

        titleBox = new Entry { BackgroundColor = Colors.Transparent, TextColor = BestTheme.TextStrong };
        startDate = new DateBox(true);
        // HH:mm shows the time in 24-hour form, for example 15:00 rather than 3:00 PM.
        startTime = new TimePicker { Format = "HH:mm", TextColor = BestTheme.TextStrong };
        endDate = new DateBox(true);
        endTime = new TimePicker { Format = "HH:mm", TextColor = BestTheme.TextStrong };
        invite = new PeoplePicker();
        guests = new Entry
        {
            BackgroundColor = Colors.Transparent,
            TextColor = BestTheme.TextStrong,
            Placeholder = "name@example.com, other@example.com",
            PlaceholderColor = BestTheme.Hint
        };
        about = new TypeaheadComboBox { Placeholder = "Pick a project (optional)" };
        // Items are LinkChoice records, so this label comes from LinkChoice.ToString.
        about.DisplayText = item => item.ToString() ?? string.Empty;
        // The cast holds because the Items of this box are only the Reminder records set on the
        // next line.
        reminder = new TypeaheadComboBox { DisplayText = item => ((Reminder)item).Text };
        // The box takes a list of objects, so the records are cast before the list is built.
        reminder.Items = [.. Reminders.Cast<object>()];
        notes = new Editor
        {
            AutoSize = EditorAutoSizeOption.TextChanges,
            MinimumHeightRequest = 60,
            BackgroundColor = Colors.Transparent,
            TextColor = BestTheme.TextStrong,
            Placeholder = "agenda or notes",
            PlaceholderColor = BestTheme.Hint
        };
        formError = new Label { TextColor = BestTheme.Danger, FontSize = 12, IsVisible = false };

        // SaveAsync runs on click and also when Enter is pressed in the Notes box through
        // EnterKeyNavigation below.
        save = CollabUi.Primary("Schedule and invite", SaveAsync);

        // Only the first element of each FloatingBox result is put in the form, and each Add takes
        // that element and a number.
        var form = new FluidForm()
            .Add(FieldEditors.FloatingBox("Title", titleBox, "what is the meeting about", true).Item1, 12)
            .Add(FieldEditors.FloatingBox("Starts on", startDate, null, true).Item1, 3)
            .Add(FieldEditors.FloatingBox("at", startTime, null, false).Item1, 3)
            .Add(FieldEditors.FloatingBox("Ends on", endDate, null, true).Item1, 3)
            .Add(FieldEditors.FloatingBox("at", endTime, null, false).Item1, 3)
            .Add(FieldEditors.FloatingBox("Invite people", invite, null, false).Item1, 12)
            .Add(FieldEditors.FloatingBox("Invite by e-mail (outside guests)", guests, null, false).Item1, 12)
            .Add(FieldEditors.FloatingBox("About (project)", about, null, false).Item1, 8)
            .Add(FieldEditors.FloatingBox("Reminder", reminder, null, false).Item1, 4)
            .Add(FieldEditors.FloatingBox("Notes", notes, null, false).Item1, 12);

        // Close only hides the card and leaves what was typed. The next OpenForm overwrites every
        // field, so old text does not carry over.
        formCard = CollabUi.Card(new VerticalStackLayout
        {
            Spacing = 6,
            Children =
            {
                formTitle, form, formError,
                new HorizontalStackLayout
                {
                    Spacing = 8,
                    Children =
                    {
                        save,
                        CollabUi.Outline("Close", () => { formCard.IsVisible = false; return Task.CompletedTask; })
                    }
                }
            }
        });
        // The form stays hidden until New meeting or Edit calls OpenForm.
        formCard.IsVisible = false;
        // Enter moves on, and schedules from the Notes box.
        EnterKeyNavigation.Attach(form, save);

        Content = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Spacing = 10,
                Padding = new Thickness(12, 8, 12, 24),
                Children =
                {
                    banner,
                    new HorizontalStackLayout
                    {
                        Spacing = 8,
                        Children =
                        {
                            CollabUi.Primary("New meeting", () => { OpenForm(null); return Task.CompletedTask; }),
                            CollabUi.Outline("Instant meeting", InstantAsync)
                        }
                    },
                    formCard,
                    CollabUi.Heading("Your meetings"),
                    list
                }
            }
        };

        // LoadAsync catches API errors itself, so a failed load shows in the banner and does not
        // escape this handler.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            // People are loaded first, then links, then the list. An API error at any step skips
            // the remaining steps.
            people = await session.Api.ChatPeopleAsync();
            invite.People = people;
            // Links must be loaded before a meeting is edited, because OpenForm looks up the
            // selected link among these items.
            about.Items = [.. (await session.Api.MeetingLinksAsync()).Select(l => (object)new LinkChoice(l))];
            await LoadListAsync();
        }
        catch (Best.ApiClient.ApiException ex)
        {
            CollabUi.Say(banner, ex.FullMessage, error: true);
        }
    }

    private async Task LoadListAsync()
    {
        // Errors are not caught here. Every caller wraps this call and shows the ApiException
        // itself.
        var meetings = await session.Api.MeetingsAsync();
        // The list is rebuilt from scratch on every call, so cards for meetings that no longer
        // exist are removed.
        list.Clear();
        if (meetings.Count == 0)
        {
            list.Add(CollabUi.Muted("No meetings from last month on. Schedule one with New meeting.", 13));
        }

        foreach (var m in meetings)
        {
            // The end shows only its time, so a meeting that runs past midnight shows its end hour
            // without the day.
            var when = $"{CollabUi.Local(m.StartUtc, "ddd dd-MMM-yyyy HH:mm")} - {CollabUi.Local(m.EndUtc, "HH:mm")}";
            var text = new VerticalStackLayout
            {
                Spacing = 2,
                Children =
                {
                    new Label { Text = m.Title, FontSize = 15, FontAttributes = FontAttributes.Bold, TextColor = BestTheme.TextStrong },
                    CollabUi.Muted($"{when}   ·   Organiser: {m.OrganizerName}"
                        + (string.IsNullOrWhiteSpace(m.LinkText) ? string.Empty : $"   ·   About: {m.LinkText}"), 12),
                    CollabUi.Muted($"Your reply: {m.MyStatus}   ·   {m.Attendees.Count} invited", 12)
                }
            };

            var actions = new HorizontalStackLayout { Spacing = 6, VerticalOptions = LayoutOptions.Center };
            actions.Add(CollabUi.Primary("Join", () => CollabUi.OpenInBrowserAsync(m.JoinUrl)));
            // The organiser gets no Accept or Decline buttons. The match is exact, so any other
            // value for MyStatus shows them.
            if (m.MyStatus != "Organiser")
            {
                actions.Add(CollabUi.Outline("Accept", () => RespondAsync(m, "Accepted"), BestTheme.Success));
                actions.Add(CollabUi.Outline("Decline", () => RespondAsync(m, "Declined"), BestTheme.Danger));
            }
            // Edit and Cancel appear only when the server marks the meeting as editable.
            if (m.CanEdit)
            {
                actions.Add(CollabUi.Outline("Edit", () => { OpenForm(m); return Task.CompletedTask; }));
                actions.Add(CollabUi.Outline("Cancel meeting", () => CancelAsync(m), BestTheme.Danger));
            }

            // The text takes the remaining width and the buttons take only what they need on the
            // right.
            var line = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
                ColumnSpacing = 10
            };
            line.Add(text, 0, 0);
            line.Add(actions, 1, 0);
            list.Add(CollabUi.Card(line));
        }
    }

    private void OpenForm(MeetingDto? m)
    {
        formError.IsVisible = false;
        // 0 marks a new meeting for SaveAsync.
        editingId = m?.Id ?? 0;
        formTitle.Text = m is null ? "New meeting" : "Edit meeting";
        save.Text = m is null ? "Schedule and invite" : "Save and update invites";

        DateTime start, end;
        if (m is null)
        {
            // A new meeting starts at the top of the next hour and lasts one hour. At 14:37 the
            // start is 15:00 and the end 16:00, and at 23:37 the start moves to 00:00 on the next
            // day.
            var now = DateTime.Now.AddHours(1);
            start = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0);
            end = start.AddHours(1);
        }
        else
        {
            // Marking the stored times as UTC makes ToLocalTime convert them to local time
            // whatever Kind they arrived with.
            start = DateTime.SpecifyKind(m.StartUtc, DateTimeKind.Utc).ToLocalTime();
            end = DateTime.SpecifyKind(m.EndUtc, DateTimeKind.Utc).ToLocalTime();
        }

        titleBox.Text = m?.Title;
        startDate.Date = start.Date;
        startTime.Time = start.TimeOfDay;
        endDate.Date = end.Date;
        endTime.Time = end.TimeOfDay;
        // The organiser is left out of the picker. Without a meeting, the selection is an empty
        // list.
        invite.SelectedIds = m?.Attendees.Where(a => a.UserId != m.OrganizerId).Select(a => a.UserId).ToList() ?? [];
        guests.Text = m?.GuestEmails;
        // The saved link is found again by both Kind and Id. If it is not among the loaded items,
        // nothing is selected.
        about.SelectedItem = m is null || m.LinkKind is null
            ? null
            : about.Items.OfType<LinkChoice>().FirstOrDefault(c => c.Link.Kind == m.LinkKind && c.Link.Id == m.LinkId);
        // A stored value that is not in Reminders, such as 20, matches nothing and leaves the box
        // empty. Saving then sends 10.
        reminder.SelectedItem = Reminders.FirstOrDefault(r => r.Minutes == (m?.ReminderMinutes ?? 10));
        notes.Text = m?.Description;

        formCard.IsVisible = true;
        titleBox.Focus();
    }

    private async Task SaveAsync()
    {
        formError.IsVisible = false;
        // Combine adds the picked time to the picked date and treats a missing time as midnight.
        // It returns null only when the date is empty.
        var start = Combine(startDate, startTime);
        var end = Combine(endDate, endTime);
        // Checks run in order: title, then both dates, then that the end comes after the start.
        // Only the first failure is shown.
        if (string.IsNullOrWhiteSpace(titleBox.Text))
        {
            Problem("Give the meeting a title.");
            return;
        }

        if (start is null || end is null)
        {
            Problem("Enter when the meeting starts and ends.");
            return;
        }

        // Equal times are rejected too, so a start and end both at 15:00 fail this check.
        if (end <= start)
        {
            Problem("The meeting must end after it starts.");
            return;
        }

        // With no project picked, the link is null and its kind, id and text are all sent as null.
        var link = (about.SelectedItem as LinkChoice)?.Link;
        // Local times are converted to UTC and the title is trimmed. Notes and guest addresses are
        // sent exactly as typed.
        var request = new MeetingRequest(
            titleBox.Text.Trim(),
            start.Value.ToUniversalTime(),
            end.Value.ToUniversalTime(),
            notes.Text,
            [.. invite.SelectedIds],
            guests.Text,
            (reminder.SelectedItem as Reminder)?.Minutes ?? 10,
            link?.Kind,
            link?.Id,
            link?.Text);
        try
        {
            // On success the form closes and the list reloads. On an API error the form stays open
            // with the message under it.
            var saved = await session.Api.SaveMeetingAsync(editingId, request);
            formCard.IsVisible = false;
            // A Note from the server replaces the default confirmation that invitations were sent.
            CollabUi.Say(banner,
                saved.Note is null
                    ? "Meeting saved and invitations sent."
                    : $"Meeting saved. {saved.Note}", error: false);
            await LoadListAsync();
        }
        catch (Best.ApiClient.ApiException ex)
        {
            Problem(ex.FullMessage);
        }
    }

    /// <summary>
    /// Form errors show inside the form card, not in the banner, so they stay next to the fields.
    /// </summary>
    private void Problem(string text)
    {
        formError.Text = text;
        formError.IsVisible = true;
    }

    private async Task RespondAsync(MeetingDto m, string status)
    {
        try
        {
            // The reply is sent as the same status text the buttons pass, "Accepted" or
            // "Declined", and the list reloads to show it.
            await session.Api.RespondToMeetingAsync(m.Id, status);
            await LoadListAsync();
        }
        catch (Best.ApiClient.ApiException ex)
        {
            CollabUi.Say(banner, ex.FullMessage, error: true);
        }
    }

    private async Task CancelAsync(MeetingDto m)
    {
        // With no window page there is nothing to confirm with, so the meeting is cancelled
        // without asking.
        var page = Window?.Page;
        if (page is not null && !await page.DisplayAlertAsync(
                "Cancel meeting", $"Cancel \"{m.Title}\" and tell the people invited?", "Cancel meeting", "Keep"))
        {
            // Keep returns here, so nothing is sent.
            return;
        }

        try
        {
            // As with saving, a Note from the server replaces the default message that invitees
            // were told.
            var cancelled = await session.Api.CancelMeetingAsync(m.Id);
            CollabUi.Say(banner,
                cancelled.Note is null
                    ? "Meeting cancelled - the people invited were told."
                    : $"Meeting cancelled. {cancelled.Note}", error: false);
            await LoadListAsync();
        }
        catch (Best.ApiClient.ApiException ex)
        {
            CollabUi.Say(banner, ex.FullMessage, error: true);
        }
    }

    private async Task InstantAsync()
    {
        try
        {
            // The address is copied first, then the banner is set, then the browser opens. An API
            // error stops all three.
            var room = await session.Api.InstantMeetingAsync();
            // The room opens in the browser; its address is also copied so it can
            // be pasted to anyone they want in the meeting.
            await Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard.Default.SetTextAsync(room.JoinUrl);
            CollabUi.Say(banner, "Instant meeting opened in the browser - its address is copied, paste it to the people you want in it.", error: false);
            // The browser opens last, after the address is on the clipboard, so it can be pasted
            // right away.
            await CollabUi.OpenInBrowserAsync(room.JoinUrl);
        }
        catch (Best.ApiClient.ApiException ex)
        {
            CollabUi.Say(banner, ex.FullMessage, error: true);
        }
    }

    /// <summary>Combines a date and a time-of-day into local time, or null when the date is missing.</summary>
    internal static DateTime? Combine(DateBox date, TimePicker time) =>
        date.Date is { } d ? d.Date + (time.Time ?? TimeSpan.Zero) : null;
}
