/*
 * A support-ticket screen: the left column holds a status banner, a form for raising a ticket and
 * the ticket lists, and the right column shows the opened ticket's thread and next steps. On load
 * it first fetches the user's ticket access, and that access decides whether the queue, the
 * feedback summary, the recently closed list and the team buttons appear. Ticket-changing buttons
 * call ActAsync, which shows the returned ticket, records it in openId and rebuilds the lists so
 * that row is highlighted. The resolve, reopen and accept forms are added to the detail panel only
 * when their button is clicked.
 */
using Best.Api.Contracts;
using Best.ApiClient;
using Best.Mobile.Core;
using Best.Mobile.Core.Controls;
using Best.Mobile.Core.Pages;
using Best.Mobile.Core.Services;

using Microsoft.Maui.Controls.Shapes;

namespace Best.Desktop.Collaboration;

public sealed class TicketsView : ContentView {
    private readonly SessionService session;
    private readonly Label banner;
    private readonly VerticalStackLayout lists;
    private readonly VerticalStackLayout detail;
    private readonly Border newCard;
    private readonly Entry subject;
    private readonly TypeaheadComboBox priority;
    private readonly Editor description;
    private readonly Label newError;
    /// <summary>
    /// Starts with both flags off and no people, so until LoadAsync succeeds the view behaves as
    /// for an ordinary user and offers no assignment picker.
    /// </summary>
    private TicketAccessDto access = new(false, false, Array.Empty<PersonDto>());
    /// <summary>
    /// Id of the ticket shown in the detail panel, or null before any is opened; AddRows compares
    /// each row with it to highlight the open one.
    /// </summary>
    private int? openId;

    public TicketsView(SessionService session) {
        banner = CollabUi.Banner();
        lists = new VerticalStackLayout {
            Spacing = 8,
            Padding = new Thickness(12, 8, 12, 24)
        };
        detail = new VerticalStackLayout {
            Spacing = 8,
            Padding = new Thickness(14, 10, 14, 24)
        };
        subject = new Entry { BackgroundColor = Colors.Transparent, TextColor = BestTheme.TextStrong };
        priority = new TypeaheadComboBox();
        description = new Editor {
            AutoSize = EditorAutoSizeOption.TextChanges,
            MinimumHeightRequest = 80,
            BackgroundColor = Colors.Transparent,
            TextColor = BestTheme.TextStrong
        };
        newError = new Label { TextColor = BestTheme.Danger, FontSize = 12, IsVisible = false };
        this.session = session;
        // Priorities come from the shared choice list and are matched by string, so the "Normal"
        // default only shows as selected if that exact text is in the list.
        priority.Items = CollaborationChoices.TicketPriorities.Cast<object>().ToList();
        priority.SelectedItem = "Normal";

        // The same button is both clicked and, through EnterKeyNavigation below, triggered by
        // Enter inside the form.
        var raise = CollabUi.Primary("Raise ticket", RaiseAsync);
        var form = new FluidForm();
        form.Add(FieldEditors.FloatingBox("Subject", subject, "a short title", true).box, 8);
        form.Add(FieldEditors.FloatingBox("How urgent?", priority).box, 4);
        form.Add(FieldEditors.FloatingBox("What happened?", description,
            "what you were doing, what you expected, what you saw").box, 12);

        newCard = CollabUi.Card(new VerticalStackLayout {
            Spacing = 6,
            Children = {
                CollabUi.Heading("New support ticket"),
                form,
                newError,
                new HorizontalStackLayout {
                    Spacing = 8,
                    Children = { raise, CollabUi.Outline("Cancel", () => {
                        // The Cancel handler reads newCard only when clicked, which is after the
                        // field has been assigned, so referring to it inside its own initializer
                        // is fine.
                        newCard.IsVisible = false; return Task.CompletedTask; }) }
                }
            }
        });
        newCard.IsVisible = false;
        EnterKeyNavigation.Attach(form, raise);

        var left = new VerticalStackLayout {
            Spacing = 8,
            Padding = new Thickness(12, 8, 12, 0),
            Children = {
                banner,
                CollabUi.Primary("New ticket", () => {
                    OpenNew(); return Task.CompletedTask; }),
                newCard
            }
        };
        // Columns are split 5 to 4 by star sizing, with a fixed 1-unit column between them for the
        // divider line.
        var split = new Grid { ColumnDefinitions = { new ColumnDefinition(new(5, GridUnitType.Star)),
                new ColumnDefinition(1.0),
                new ColumnDefinition(new(4, GridUnitType.Star)) } };
        // The header, the form and the lists share one scroll view, so an open form scrolls away
        // with the lists instead of staying pinned.
        split.Add(new ScrollView { Content = new VerticalStackLayout { Children = { left, lists } } }, 0, 0);
        split.Add(new BoxView { Color = BestTheme.CardBorder, WidthRequest = 1 }, 1, 0);
        split.Add(new ScrollView { Content = detail }, 2, 0);
        Content = split;
        detail.Add(CollabUi.Muted("Open a ticket to see its thread and answer it."));
        // Loading waits until the view is in the visual tree; the handler runs on every Loaded
        // event, so re-showing the view refetches everything.
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Access must arrive before the lists are built, because LoadListsAsync branches on IsSupport;
    /// any ApiException from either call ends up in the banner.
    /// </summary>
    private async Task LoadAsync() {
        try {
            access = await session.Api.TicketAccessAsync();
            await LoadListsAsync();
        }
        catch (ApiException ex) {
            CollabUi.Say(banner, ex.FullMessage, error: true);
        }
    }

    /// <summary>
    /// Clears and rebuilds the whole list column: queue (support only), my tickets, then for
    /// support the per-engineer ratings and recently closed tickets. It has no catch of its own, so
    /// an API failure stops the rebuild partway and the exception goes to the caller.
    /// </summary>
    private async Task LoadListsAsync() {
        lists.Clear();
        if (access.IsSupport) {
            var queue = await session.Api.TicketsAsync("queue");
            lists.Add(CollabUi.Heading($"Queue ({queue.Count})"));
            AddRows(queue, team: true);
        }

        var mine = await session.Api.TicketsAsync("mine");
        lists.Add(CollabUi.Heading("My tickets"));
        AddRows(mine, team: false);

        if (access.IsSupport) {
            lists.Add(CollabUi.Heading("Feedback by engineer"));
            var ratings = await session.Api.TicketFeedbackAsync();
            if (ratings.Count == 0)
                lists.Add(CollabUi.Muted("No rated tickets yet."));
            foreach (var r in ratings)
                lists.Add(CollabUi.Muted(
                    $"{r.EngineerName} - {r.AverageRating:0.0} / 5 over {r.Closed} closed ticket{(r.Closed == 1 ? "" : "s")}"));

            lists.Add(CollabUi.Heading("Recently closed"));
            var closed = await session.Api.TicketsAsync("closed");
            AddRows(closed, team: true, closed: true);
        }
    }

    // One row per ticket: what it is, where it stands, and what you can do with it.
    private void AddRows(IReadOnlyList<TicketDto> tickets, bool team, bool closed = false) {
        if (tickets.Count == 0)
            lists.Add(CollabUi.Muted(team ? "Nothing here." : "You have not raised a ticket."));

        foreach (var t in tickets) {
            // The closed format wins over the team one; a team row reads like "High · From Sam ·
            // In progress · Assigned to - · Waiting 2 d", and the user's own rows show only status
            // and raised time.
            var line = closed ? $"From {t.RequesterName}   ·   By {t.AssigneeName ?? "-"}   ·   Rating {(t.Rating.HasValue ? t.Rating.Value + " / 5" : "-")}"
                                    + (string.IsNullOrWhiteSpace(t.Feedback) ? string.Empty : "   ·   " + t.Feedback)
                : !team ? t.StatusText + "   ·   Raised " + CollabUi.Local(t.CreatedUtc, "dd-MMM-yyyy HH:mm")
                : $"{t.Priority}   ·   From {t.RequesterName}   ·   {t.StatusText}   ·   Assigned to {t.AssigneeName ?? "-"}   ·   Waiting {Age(t.CreatedUtc)}";

            var text = new VerticalStackLayout {
                Spacing = 2,
                Children = {
                    new Label { Text = t.Number + "  " + t.Subject, FontSize = 14, FontAttributes = FontAttributes.Bold,
                        TextColor = t.Priority is "Urgent" or "High" && !closed
                            ? BestTheme.Danger : BestTheme.TextStrong },
                    CollabUi.Muted(line, 12)
                }
            };

            var actions = new HorizontalStackLayout { Spacing = 6, VerticalOptions = LayoutOptions.Center };
            actions.Add(CollabUi.Outline("Open", () => OpenAsync(t.Id)));
            // Take is offered only on open team rows with no assignee, and posts an empty object
            // as the body.
            if (team && !closed && t.AssigneeId is null)
                actions.Add(CollabUi.Outline("Take", () => ActAsync<object>(t.Id, "take", new())));

            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition(Microsoft.Maui.GridLength.Star));
            row.ColumnDefinitions.Add(new ColumnDefinition(Microsoft.Maui.GridLength.Auto));
            row.ColumnSpacing = 8;
            row.Add(text, 0, 0);
            row.Add(actions, 1, 0);
            var card = CollabUi.Card(row, new Thickness(10, 8));
            if (openId == t.Id)
                card.BackgroundColor = BestTheme.PrimaryLight;
            lists.Add(card);
        }
    }

    /// <summary>
    /// Reports the largest whole unit reached: 50 hours gives "2 d", 90 minutes gives "1 h", and 30
    /// seconds gives "1 min" because of the Math.Max floor. SpecifyKind marks the value as UTC
    /// without converting it.
    /// </summary>
    private static string Age(DateTime createdUtc) {
        var span = DateTime.UtcNow - DateTime.SpecifyKind(createdUtc, DateTimeKind.Utc);
        return span.TotalDays >= 1 ? $"{(int)span.TotalDays} d" : span.TotalHours >= 1 ? $"{(int)span.TotalHours} h" : $"{Math.Max(1, (int)span.TotalMinutes)} min";
    }

    /// <summary>
    /// Clears the previous draft and any error each time the form is opened.
    /// </summary>
    private void OpenNew() {
        newError.IsVisible = false;
        subject.Text = description.Text = string.Empty;
        priority.SelectedItem = "Normal";
        newCard.IsVisible = true;
        subject.Focus();
    }

    /// <summary>
    /// A blank or whitespace subject is rejected locally before any request; the subject is trimmed
    /// but the description is sent as typed, and priority falls back to "Normal" if nothing is
    /// selected.
    /// </summary>
    private async Task RaiseAsync() {
        if (string.IsNullOrWhiteSpace(subject.Text)) {
            newError.Text = "Give the ticket a subject.";
            newError.IsVisible = true;
            return;
        }
        try {
            var raised = await session.Api.RaiseTicketAsync(new TicketRequest(
                subject.Text.Trim(), description.Text,
                priority.SelectedItem as string ?? "Normal"));
            newCard.IsVisible = false;
            CollabUi.Say(banner, "Ticket " + raised.Ticket.Number + " raised - the support team has been told.", error: false);
            // openId is set before the lists are reloaded so the new ticket's row comes back
            // highlighted.
            openId = raised.Ticket.Id;
            await LoadListsAsync();
            Show(raised);
        }
        catch (ApiException ex) {
            // Failures are shown inside the form rather than in the banner, keeping the draft in
            // place for another try.
            newError.Text = ex.FullMessage;
            newError.IsVisible = true;
        }
    }

    /// <summary>
    /// Shows the ticket first and then rebuilds the lists, so the chosen row is highlighted on the
    /// rebuild.
    /// </summary>
    private async Task OpenAsync(int id) {
        try {
            openId = id;
            Show(await session.Api.TicketAsync(id));
            await LoadListsAsync();
        }
        catch (ApiException ex) {
            CollabUi.Say(banner, ex.FullMessage, error: true);
        }
    }

    /// <summary>
    /// Shared path for every ticket action: the body type varies per action, the server's updated
    /// ticket replaces the detail panel, and the optional done text is shown only after the refresh
    /// succeeds.
    /// </summary>
    private async Task ActAsync<TBody>(int id, string action, TBody body, string? done = null) {
        try {
            Show(await session.Api.TicketActionAsync(id, action, body));
            openId = id;
            await LoadListsAsync();
            if (done is not null)
                CollabUi.Say(banner, done, error: false);
        }
        catch (ApiException ex) {
            CollabUi.Say(banner, ex.FullMessage, error: true);
        }
    }

    // The ticket on one side: its thread and what the person or the team can do next.
    private void Show(TicketDetailDto d) {
        var t = d.Ticket;
        detail.Clear();
        detail.Add(new Label {
            Text = t.Number + "  " + t.Subject, FontSize = 17, FontAttributes = FontAttributes.Bold, TextColor = BestTheme.TextStrong
        });
        detail.Add(CollabUi.Muted($"{t.StatusText}   ·   {t.Priority}   ·   from {t.RequesterName}   ·   assigned to {t.AssigneeName ?? "nobody yet"}", 12));

        // The queue position is only mentioned when the detail reports one above zero.
        if (d.QueuePosition > 0)
            detail.Add(CollabUi.Muted($"Number {d.QueuePosition} in the queue.", 12));
        if (!string.IsNullOrWhiteSpace(t.Description))
            detail.Add(CollabUi.Card(new Label { Text = t.Description, FontSize = 13, TextColor = BestTheme.TextStrong }));
        if (!string.IsNullOrWhiteSpace(t.ResolutionNote))
            detail.Add(CollabUi.Card(new VerticalStackLayout {
                Children = {
                    CollabUi.Muted("What was done", 11),
                    new Label { Text = t.ResolutionNote, FontSize = 13, TextColor = BestTheme.Success
                    }
                }
            }));

        // Internal notes are checked first, so a support member's internal note is amber rather
        // than the support colour; other comments are grey.
        foreach (var c in d.Comments) {
            detail.Add(new Border {
                BackgroundColor = c.IsInternal ? Color.FromArgb("#FFF8E1")
                    : c.IsSupport ? BestTheme.PrimaryLight : Color.FromArgb("#F3F5F8"),
                Padding = new Thickness(10, 6), StrokeThickness = 0,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
                Content = new VerticalStackLayout {
                    Spacing = 2,
                    Children = {
                        CollabUi.Muted(c.AuthorName + (c.IsSupport ? " (support)" : "")
                            + (c.IsInternal ? " - internal note" : "") + " · " + CollabUi.Local(c.CreatedUtc, "dd-MMM-yyyy HH:mm"), 11),
                        new Label { Text = c.Text, FontSize = 13, TextColor = BestTheme.TextStrong }
                    }
                }
            });
        }

        // A closed ticket shows its rating and feedback and stops here, with no reply box or
        // actions.
        if (t.Status == "Closed") {
            detail.Add(CollabUi.Muted(t.Rating is int rating
                ? $"Closed - rated {rating} / 5." + (string.IsNullOrWhiteSpace(t.Feedback) ? "" : " " + t.Feedback)
                : "Closed."));
            return;
        }

        var reply = new Editor { AutoSize = EditorAutoSizeOption.TextChanges, MinimumHeightRequest = 60, BackgroundColor = Colors.Transparent, TextColor = BestTheme.TextStrong
        };
        detail.Add(FieldEditors.FloatingBox("Reply", reply, "write a reply").box);
        // The lambda reads reply.Text at click time; the false flag marks the comment as visible
        // to the requester, while the support-only button below sends true for an internal note.
        var send = new HorizontalStackLayout { Spacing = 6, Children = {
            CollabUi.Primary("Send reply", () => ActAsync(t.Id, "comments", new TicketCommentRequest(reply.Text, false)))
        } };
        if (access.IsSupport)
            send.Add(CollabUi.Outline("Add internal note", () => ActAsync(t.Id, "comments", new TicketCommentRequest(reply.Text, true))));
        detail.Add(send);

        if (access.IsSupport) {
            var team = new FlexLayout { Wrap = Microsoft.Maui.Layouts.FlexWrap.Wrap };
            // Gives each team button a right and bottom margin so wrapped rows stay spaced.
            void Button(View v) {
                v.Margin = new(0, 0, 6, 6); team.Add(v); }
            if (t.AssigneeId is null)
                Button(CollabUi.Outline("Take this ticket", () => ActAsync<object>(t.Id, "take", new())));
            // The waiting toggle depends on status: InProgress offers switching to waiting (true),
            // WaitingForUser offers carrying on (false).
            if (t.Status == "InProgress")
                Button(CollabUi.Outline("Waiting for the person", () => ActAsync(t.Id, "waiting",
                    new TicketWaitingRequest(true))));
            if (t.Status == "WaitingForUser")
                Button(CollabUi.Outline("Carry on", () => ActAsync(t.Id, "waiting",
                    new TicketWaitingRequest(false))));
            // Closed tickets returned earlier, so this shows for every open status except
            // Resolved.
            if (t.Status != "Resolved")
                Button(CollabUi.Outline("Mark resolved", () => {
                    AskNote(t.Id, "Mark as resolved", "what was done to solve it", "resolve", "Mark as resolved"); return Task.CompletedTask; }, BestTheme.Success));
            if (access.IsSuperAdmin)
                Button(CollabUi.Outline("Force close", () =>
                    ActAsync<object>(t.Id, "close", new(), "The ticket is closed."), BestTheme.Danger));

            detail.Add(CollabUi.Heading("Support"));
            detail.Add(team);

            // Clicking Assign with no engineer picked does nothing and sends no request.
            if (access.Engineers.Count > 0) {
                var engineer = new TypeaheadComboBox {
                    Placeholder = "Assign to...",
                    DisplayText = item => ((PersonDto)item).Name,
                    Items = access.Engineers.Cast<object>().ToList()
                };
                var assign = new Grid();
                assign.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
                assign.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
                assign.ColumnSpacing = 6;
                assign.Add(CollabUi.Card(engineer, new Thickness(6, 0)), 0, 0);
                assign.Add(CollabUi.Outline("Assign", () => {
                    var person = engineer.SelectedItem as PersonDto;
                    return person is null
                        ? Task.CompletedTask
                        : ActAsync(t.Id, "assign", new TicketAssignRequest(person.Id)); }), 1, 0);
                detail.Add(assign);
            }
        }

        // Only the requester of a resolved ticket is asked to accept it or send it back.
        if (d.IsRequester && t.Status == "Resolved") {
            detail.Add(CollabUi.Heading("Is it solved?"));
            detail.Add(new HorizontalStackLayout {
                Spacing = 6,
                Children = {
                    CollabUi.Primary("Accept and close", () => { AskAccept(t.Id); return Task.CompletedTask; }),
                    CollabUi.Outline("Not solved", () => {
                        AskNote(t.Id, "Not solved", "what is still wrong?", "reopen", "Send back to support"); return Task.CompletedTask; }, BestTheme.Danger)
                }
            });
        }
    }

    // Resolving and reopening both carry a note for the other side, so they ask for one.
    private void AskNote(int id, string heading, string hint, string action, string button) {
        var note = new Editor { AutoSize = EditorAutoSizeOption.TextChanges, MinimumHeightRequest = 60, BackgroundColor = Colors.Transparent, TextColor = BestTheme.TextStrong
        };
        var card = CollabUi.Card(new VerticalStackLayout {
            Spacing = 6,
            Children = {
                CollabUi.Heading(heading),
                FieldEditors.FloatingBox(action == "resolve" ? "What was done" : "Reason", note, hint, true).box,
                CollabUi.Primary(button, () => ActAsync(id, action, new TicketNoteRequest(note.Text),
                    action == "resolve" ? "Marked resolved - the person has been asked to accept it." : "Sent back to support."))
            }
        });
        detail.Add(card);
        note.Focus();
    }

    // The rating and the comment travel with the acceptance, so the ticket closes in one go.
    private void AskAccept(int id) {
        var rating = new TypeaheadComboBox {
            DisplayText = item => ((Choice)item).Text,
            Items = Ratings.Cast<object>().ToList(), SelectedItem = Ratings[0]
        };
        var feedback = new Editor { AutoSize = EditorAutoSizeOption.TextChanges, MinimumHeightRequest = 50, BackgroundColor = Colors.Transparent, TextColor = BestTheme.TextStrong
        };
        detail.Add(CollabUi.Card(new VerticalStackLayout {
            Spacing = 6,
            Children = {
                CollabUi.Heading("Accept and close"),
                FieldEditors.FloatingBox("How was the help?", rating).box,
                FieldEditors.FloatingBox("Your feedback (optional)", feedback, "anything we could do better?").box,
                CollabUi.Primary("Close the ticket", () => ActAsync(id, "accept",
                    new TicketAcceptRequest(int.Parse((rating.SelectedItem as Choice ?? Ratings[0]).Value), feedback.Text),
                    "Thank you - the ticket is closed."))
            }
        }));
    }

    /// <summary>
    /// Highest rating first, so Ratings[0] is the default; each Value must parse as an int for
    /// AskAccept.
    /// </summary>
    private static readonly Choice[] Ratings = {
        new("5", "5 - Excellent"), new("4", "4 - Good"), new("3", "3 - Okay"),
        new("2", "2 - Poor"), new("1", "1 - Very poor")
    };
    /// <summary>
    /// ToString returns the label, so anything that displays the item by its string form shows "5 -
    /// Excellent" and not the record's default text.
    /// </summary>
    private sealed record Choice(string Value, string Text) {
        public override string ToString() => Text;
    }
}
