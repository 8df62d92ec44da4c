/*
 * Runs a two-column chat screen: a channel list on the left and the open conversation on the
 * right. When the view loads, it fetches people and channels, opens the first channel if none is
 * open, and then starts a timer that polls every few seconds. The fields open, lastId and channels
 * are shared by the open, send and poll paths. OpenAsync resets the message cursor. Append moves
 * it forward, so sent and polled messages are never drawn twice. Each path compares open with a
 * snapshot taken before its await, so results for a conversation the user has already left are
 * dropped.
 */
using Best.Api.Contracts;
using Best.ApiClient;
using Best.Mobile.Core;
using Best.Mobile.Core.Controls;
using Best.Mobile.Core.Pages;
using Best.Mobile.Core.Services;
using Microsoft.Maui.Controls;

namespace Best.Desktop.Collaboration;

/// <summary>
/// Conversations split like a phone chat - the channel list on the
/// left, the open conversation on the right. Messages appear the moment they
/// are sent, and arrive from elsewhere on a short poll while the window is open.
/// </summary>
public sealed class ChatView : ContentView
{
    /// <summary>
    /// Timer interval for PollAsync, in seconds.
    /// </summary>
    private const int PollSeconds = 4;

    private readonly SessionService session;
    private readonly VerticalStackLayout channelList = new() { Spacing = 2 };
    private readonly VerticalStackLayout messages = new() { Spacing = 6, Padding = 12 };
    private readonly ScrollView messageScroll;
    private readonly Label title;
    private readonly Entry write;
    private readonly Label banner;
    private readonly Grid newChatRow;
    private readonly TypeaheadComboBox newChatPerson;
    private readonly VerticalStackLayout newGroupForm;
    private readonly Entry groupName;
    private readonly PeoplePicker groupMembers;
    private readonly View conversation;
    private readonly Label empty;

    /// <summary>
    /// Snapshot from the last ChatChannelsAsync call; PollAsync compares its unread total and count
    /// against a fresh fetch.
    /// </summary>
    private IReadOnlyList<ChatChannelDto> channels = Array.Empty<ChatChannelDto>();
    private IReadOnlyList<PersonDto> people = Array.Empty<PersonDto>();
    /// <summary>
    /// The conversation on screen, or null before the first one is opened. It is compared by
    /// reference after awaits to detect that the user switched channels meanwhile.
    /// </summary>
    private ChatChannelDto? open;
    /// <summary>
    /// Highest message Id drawn for the open channel. OpenAsync resets it to 0, Append advances it,
    /// and PollAsync passes it to the server as the point to fetch after.
    /// </summary>
    private int lastId;
    private IDispatcherTimer? timer;
    /// <summary>
    /// Set while a poll is in flight, so a tick that fires during a slow poll returns at once
    /// instead of overlapping it.
    /// </summary>
    private bool polling;

    public ChatView(SessionService session)
    {
        this.session = session;

        newChatPerson = new TypeaheadComboBox { Placeholder = "Chat with - type a name" };
        newChatPerson.DisplayText = item => ((PersonDto)item).Name;
        newChatPerson.SelectionChanged += async (_, _) =>
        {
            // The type check skips a null selection, so resetting SelectedItem in OpenDirectAsync
            // does not reopen a chat.
            if (newChatPerson.SelectedItem is PersonDto person)
                await OpenDirectAsync(person);
        };
        // Hidden until the "New chat" button toggles it.
        newChatRow = new Grid { IsVisible = false, Children = { newChatPerson } };

        groupName = new Entry { BackgroundColor = Colors.Transparent, TextColor = BestTheme.TextStrong };
        groupMembers = new PeoplePicker();
        Button createGroup = CollabUi.Primary("Create group", CreateGroupAsync);
        newGroupForm = new VerticalStackLayout
        {
            Spacing = 6,
            IsVisible = false,
            Children =
            {
                FieldEditors.FloatingBox("Group name", groupName, null, true).box,
                FieldEditors.FloatingBox("Members", groupMembers, null, false).box,
                new HorizontalStackLayout
                {
                    Spacing = 6,
                    Children = { createGroup, CollabUi.Outline("Close", () => { newGroupForm.IsVisible = false; return Task.CompletedTask; }) }
                }
            }
        };
        EnterKeyNavigation.Attach(newGroupForm, createGroup);

        // One clean column beside the conversation. The two add controls share
        // a row and each opens its own form beneath it.
        VerticalStackLayout channelColumn = new()
        {
            Spacing = 8,
            Padding = 10,
            Children =
            {
                new HorizontalStackLayout
                {
                    // Each add button hides the other form before toggling its own, so at most one
                    // form is open, and it focuses that form's first input when it becomes
                    // visible.
                    Spacing = 6,
                    Children =
                    {
                        CollabUi.Outline("New chat", () => { newGroupForm.IsVisible = false; newChatRow.IsVisible = !newChatRow.IsVisible; if (newChatRow.IsVisible) newChatPerson.TextBox.Focus(); return Task.CompletedTask; }),
                        CollabUi.Outline("New group", () => { newChatRow.IsVisible = false; newGroupForm.IsVisible = !newGroupForm.IsVisible; if (newGroupForm.IsVisible) groupName.Focus(); return Task.CompletedTask; })
                    }
                },
                newChatRow,
                newGroupForm,
                channelList
            }
        };

        title = new Label { FontSize = 16, FontAttributes = FontAttributes.Bold, TextColor = BestTheme.TextStrong, VerticalOptions = LayoutOptions.Center };
        write = new Entry { Placeholder = "Write a message - Enter sends", BackgroundColor = Colors.Transparent, TextColor = BestTheme.TextStrong, PlaceholderColor = BestTheme.Hint, ReturnType = ReturnType.Send };
        // Enter in the box and the Send button both go through SendAsync, so they share the same
        // empty-text and no-channel guards.
        write.Completed += async (_, _) => await SendAsync();
        Button send = CollabUi.Primary("Send", SendAsync);

        Grid writeRow = new()
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 8,
            Padding = new Thickness(12, 6, 12, 12)
        };
        writeRow.Add(CollabUi.Card(write, new Thickness(8, 0)), 0, 0);
        writeRow.Add(send, 1, 0);

        Button call = CollabUi.Outline("Call", CallAsync);
        ToolTipProperties.SetText(call, "Start a video call with this conversation (opens in the browser)");
        Grid header = new()
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            Padding = new Thickness(12, 10, 12, 6)
        };
        header.Add(title, 0, 0);
        header.Add(call, 1, 0);

        // A plain bubble stream with the newest at the bottom, and the write box
        // anchored under it - exactly like a phone, not a three-panel form.
        messageScroll = new ScrollView { Content = messages };
        // Rows from top to bottom: header, one-pixel divider, the message stream taking the
        // remaining height, then the write box.
        Grid area = new()
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),     // header
                new RowDefinition(1),                   // divider
                new RowDefinition(GridLength.Star),     // messages
                new RowDefinition(GridLength.Auto)      // write box
            }
        };
        area.Add(header, 0, 0);
        area.Add(new BoxView { Color = BestTheme.CardBorder, HeightRequest = 1 }, 0, 1);
        area.Add(messageScroll, 0, 2);
        area.Add(writeRow, 0, 3);

        empty = CollabUi.Muted("Pick a conversation on the left, or start a new chat.", 13);
        conversation = area;
        // Starts hidden; OpenAsync shows it and hides the empty hint. Both share one grid cell, so
        // exactly one is visible at a time.
        conversation.IsVisible = false;

        Grid workspace = new()
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(280)),   // a fixed, comfortable channel column
                new ColumnDefinition(new GridLength(1)),     // hairline divider
                new ColumnDefinition(GridLength.Star)        // the conversation
            }
        };
        workspace.Add(new ScrollView { Content = channelColumn }, 0, 0);
        workspace.Add(new BoxView { Color = BestTheme.CardBorder, WidthRequest = 1 }, 1, 0);
        workspace.Add(new Grid { Children = { new ContentView { Content = empty, Padding = new Thickness(24), VerticalOptions = LayoutOptions.Start }, conversation } }, 2, 0);
        banner = CollabUi.Banner();
        // Row 0 is left to the banner, which the grid places by default.
        Grid.SetRow(workspace, 1);

        // The banner above the columns stays full width.
        Content = new Grid
        {
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) },
            Children = { banner, workspace }
        };

        // LoadAsync is awaited before the timer starts, so the first poll already has channels to
        // compare against. Each Loaded creates a new timer, and Unloaded stops the current one.
        Loaded += async (_, _) =>
        {
            await LoadAsync();
            timer = Dispatcher.CreateTimer();
            timer.Interval = TimeSpan.FromSeconds(PollSeconds);
            timer.Tick += async (_, _) => await PollAsync();
            timer.Start();
        };
        Unloaded += (_, _) => timer?.Stop();
    }

    /// <summary>
    /// Both pickers are filled from one people list. The first channel is opened only when nothing
    /// is open, so a second load keeps the current conversation. API failures show on the banner
    /// and leave the previous lists in place.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            people = await session.Api.ChatPeopleAsync();
            // The combo box takes plain objects, so the people are cast; DisplayText casts them
            // back to PersonDto for display.
            newChatPerson.Items = [.. people.Cast<object>()];
            groupMembers.People = people;
            await LoadChannelsAsync();
            if (open == null && channels.Count > 0) await OpenAsync(channels[0]);
        }
        catch (ApiException ex) { CollabUi.Say(banner, ex.FullMessage, true); }
    }

    private async Task LoadChannelsAsync()
    {
        // Rebuilds the whole list on every call. The open channel is highlighted by Id, not by
        // reference, because each fetch returns new channel objects.
        channels = await session.Api.ChatChannelsAsync();
        channelList.Clear();
        foreach (ChatChannelDto channel in channels)
        {
            Label name = new()
            {
                Text = channel.IsEveryone ? "# " + channel.Name : channel.Name,
                FontSize = 14,
                TextColor = BestTheme.TextStrong,
                VerticalOptions = LayoutOptions.Center,
                FontAttributes = channel.Unread > 0 ? FontAttributes.Bold : FontAttributes.None
            };
            Grid row = new()
            {
                ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
                Padding = new Thickness(10, 8),
                Children =
                {
                    new VerticalStackLayout { Children = { name, CollabUi.Muted(channel.IsDirect ? "Direct chat" : channel.IsEveryone ? "Everyone" : "Group", 11) } },
                }
            };
            // The count badge is drawn only for channels with unread messages, which also get a
            // bold name.
            if (channel.Unread > 0)
            {
                row.Add(new Border
                {
                    Content = new Label { Text = channel.Unread.ToString(), FontSize = 11, TextColor = Colors.White },
                    BackgroundColor = BestTheme.Accent, StrokeThickness = 0, Padding = new Thickness(7, 1),
                    VerticalOptions = LayoutOptions.Center,
                    StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 9 }
                }, 1, 0);
            }
            Border item = new()
            {
                Content = row, StrokeThickness = 0,
                BackgroundColor = open?.Id == channel.Id ? BestTheme.PrimaryLight : Colors.Transparent,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 }
            };
            // Each tap handler captures the channel object from this rebuild.
            item.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () => await OpenAsync(channel)) });
            channelList.Add(item);
        }
    }

    /// <summary>
    /// Resets the view first, so the previous conversation disappears before the history arrives.
    /// With lastId at 0, the first fetch returns the full history Append will draw.
    /// </summary>
    private async Task OpenAsync(ChatChannelDto channel)
    {
        open = channel;
        lastId = 0;
        messages.Clear();
        title.Text = channel.IsEveryone ? "# " + channel.Name : channel.Name;
        empty.IsVisible = false;
        conversation.IsVisible = true;
        try
        {
            IReadOnlyList<ChatMessageDto> initial = await session.Api.ChatMessagesAsync(channel.Id);
            // If another channel was opened during the fetch, this stale result is dropped. The
            // return also skips the focus call below.
            if (open != channel) return;
            Append(initial);
            // Marks the channel read, then reloads the list so its badge clears and the highlight
            // moves to it.
            await session.Api.ChatMarkReadAsync(channel.Id);
            await LoadChannelsAsync();
        }
        catch (ApiException ex) { CollabUi.Say(banner, ex.FullMessage, true); }
        write.Focus();
    }

    private void Append(IReadOnlyList<ChatMessageDto> list)
    {
        // Only messages newer than the cursor are drawn, and lastId takes each drawn Id in turn.
        // Example: with lastId 10 and a list of 9, 11, 12, the code draws 11 and 12 and leaves
        // lastId at 12.
        foreach (ChatMessageDto m in list.Where(m => m.Id > lastId))
        {
            lastId = m.Id;
            VerticalStackLayout inner = new() { Spacing = 2 };
            // The header line shows "You" for your own messages, otherwise the sender's name,
            // followed by the local send time.
            inner.Children.Add(CollabUi.Muted((m.Mine ? "You" : m.SenderName) + " · " + CollabUi.Local(m.SentUtc, "dd-MMM HH:mm"), 11));
            inner.Children.Add(new Label { Text = m.Text, FontSize = 14, TextColor = BestTheme.TextStrong, LineBreakMode = LineBreakMode.WordWrap });
            Border bubble = new()
            {
                Content = inner, Padding = new Thickness(10, 6),
                MaximumWidthRequest = 560, HorizontalOptions = m.Mine ? LayoutOptions.End : LayoutOptions.Start,
                BackgroundColor = m.Mine ? BestTheme.PrimaryLight : Color.FromArgb("#F3F5F8"),
                StrokeThickness = 0,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
            };
            messages.Add(bubble);
        }
        // Keep the newest message in view as the conversation grows.
        Dispatcher.Dispatch(async () => await messageScroll.ScrollToAsync(messages, ScrollToPosition.End, false));
    }

    private async Task PollAsync()
    {
        // Skips the tick while a poll is running or while the view is hidden.
        if (polling || !IsVisible) return;
        polling = true;
        try
        {
            if (open != null)
            {
                // Snapshot of the channel being polled; if the user switches during the await, the
                // messages are discarded.
                ChatChannelDto polled = open;
                IReadOnlyList<ChatMessageDto> fresh = await session.Api.ChatMessagesAsync(polled.Id, lastId);
                if (fresh.Count > 0 && open == polled)
                {
                    Append(fresh);
                    // New messages are marked read only when they were drawn in the open
                    // conversation.
                    await session.Api.ChatMarkReadAsync(open.Id);
                }
            }
            // Compares a key built from the total unread count and the channel count. For example,
            // "3|5" turning into "4|5" triggers a rebuild. Changes that leave both numbers the
            // same, such as one channel gaining an unread message while another loses one, do not
            // trigger it.
            string before = channels.Sum(c => c.Unread) + "|" + channels.Count;
            IReadOnlyList<ChatChannelDto> now = await session.Api.ChatChannelsAsync();
            // The rebuild fetches the channels again rather than reusing the list just received.
            if (now.Sum(c => c.Unread) + "|" + now.Count != before) await LoadChannelsAsync();
        }
        catch (ApiException) { /* a missed poll simply retries shortly */ }
        finally { polling = false; }
    }

    private async Task SendAsync()
    {
        // Whitespace-only or empty text is not sent.
        string text = write.Text?.Trim() ?? "";
        if (open == null || string.IsNullOrEmpty(text)) return;
        try
        {
            // Snapshot of the target channel, so the reply is drawn only if that channel is still
            // open.
            ChatChannelDto to = open;
            ChatMessageDto sent = await session.Api.ChatSendAsync(to.Id, text);
            // The box is cleared only after a successful send, so the text stays for another try
            // if the call fails.
            write.Text = string.Empty;
            // The sent message is drawn straight away instead of waiting for the next poll, while
            // its channel is still the open one. Its Id moves lastId forward, so the poll does not
            // add it again.
            if (open == to) Append([sent]);
        }
        catch (ApiException ex) { CollabUi.Say(banner, ex.FullMessage, true); }
        // Focus returns to the write box whether or not the send succeeded.
        write.Focus();
    }

    /// <summary>
    /// The server returns the channel Id. The list is reloaded so that the channel can be found and
    /// opened; if it is missing from the new list, nothing opens.
    /// </summary>
    private async Task OpenDirectAsync(PersonDto person)
    {
        try
        {
            ChatOpenedDto opened = await session.Api.ChatOpenDirectAsync(person.Id);
            newChatRow.IsVisible = false;
            // If clearing the selection raises SelectionChanged, the type check in the handler
            // ignores it.
            newChatPerson.SelectedItem = null;
            await LoadChannelsAsync();
            ChatChannelDto? channel = channels.FirstOrDefault(c => c.Id == opened.ChannelId);
            if (channel != null) await OpenAsync(channel);
        }
        catch (ApiException ex) { CollabUi.Say(banner, ex.FullMessage, true); }
    }

    private async Task CreateGroupAsync()
    {
        try
        {
            // A null name is sent as an empty string. The form is reset only after success, so the
            // input survives a failed request.
            ChatOpenedDto opened = await session.Api.ChatCreateGroupAsync(groupName.Text ?? "", groupMembers.SelectedIds);
            newGroupForm.IsVisible = false;
            groupName.Text = string.Empty;
            groupMembers.SelectedIds = Array.Empty<string>();
            await LoadChannelsAsync();
            ChatChannelDto? channel = channels.FirstOrDefault(c => c.Id == opened.ChannelId);
            // The new group is opened the same way as a new direct chat, by finding its Id in the
            // reloaded list.
            if (channel != null) await OpenAsync(channel);
        }
        catch (ApiException ex) { CollabUi.Say(banner, ex.FullMessage, true); }
    }

    private Task CallAsync()
    {
        // Does nothing without an open channel. The trailing slash is trimmed so that a server URL
        // ending in "/" gives a single slash before "meeting", and the path ends in "chat-" plus
        // the channel Id.
        return open == null
            ? Task.CompletedTask
            : CollabUi.OpenInBrowserAsync(session.ServerUrl.TrimEnd('/') + "/meeting/chat-" + open.Id);
    }
}
