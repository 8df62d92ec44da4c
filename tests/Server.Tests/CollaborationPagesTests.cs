/*
 * Signs in to a shared test server and drives the Collaboration pages and their API: chat
 * channels, meetings, the meeting room page and support tickets. Each test signs in two users, has
 * one act and the other check the result, and checks status codes and JSON fields.
 * DemoRequestStartTests instead starts its own servers with configuration overrides. It checks
 * that the demo request form is served when enabled, and that the Collaboration pages are not
 * found when that feature is off.
 */
namespace Server.Tests;

/// <summary>The Collaboration pages and the meeting room the site serves, and the service rules they show.</summary>
[Collection("server")]
public sealed class CollaborationPagesTests(ServerFixture fixture)
{
    /// <summary>
    /// All API routes these tests call start with this prefix.
    /// </summary>
    private const string Base = "/api/v1/collaboration";

    private Server Server => fixture.Server;

    /// <summary>
    /// Finds a person's id in the chat people list by email. First throws if no one matches.
    /// </summary>
    private static async Task<string> IdOfAsync(HttpClient client, string email) =>
        (string)(await client.GetJsonAsync(Base + "/chat/people")).AsArray().First(p => (string)p!["email"]! == email)!["id"]!;

    [Fact]
    public async Task A_role_the_module_lists_opens_the_pages_and_a_chat_member_its_chat_room()
    {
        // Admin opens them as the module's page roles say (a Super Admin opens every page).
        var admin = await Server.SignedInAsync("admin@company.example");
        foreach (var page in new[] { "/chat", "/meetings", "/support/tickets" })
        {
            var answer = await admin.GetAsync(page);
            Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
            // The request ends on the page asked for, so the user was not sent elsewhere, such as
            // to sign in.
            Assert.Equal(page, answer.RequestMessage!.RequestUri!.AbsolutePath);
        }
        // The demo request form, beside these pages in Best.Core, is off here and not found.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/demo-request")).StatusCode);

        // The id of the channel flagged isEveryone is used to open its meeting room at
        // /meeting/chat-{id}.
        var everyone = (await admin.GetJsonAsync(Base + "/chat/channels")).AsArray().First(c => (bool)c!["isEveryone"]!)!.Id();
        var room = await admin.GetStringAsync($"/meeting/chat-{everyone}");
        // The room page shows the channel name, a member's email and a notice that audio and video
        // are off.
        Assert.Contains("Everyone", room);
        Assert.Contains("superadmin@company.example", room);
        Assert.Contains("Audio and video are not connected on this server", room);
    }

    [Fact]
    public async Task A_meeting_moved_keeps_its_answers_and_its_room_shows_it_until_it_is_cancelled()
    {
        // With no email given, the sign-in uses the default account. That account organises the
        // meeting, and the admin account is invited.
        var organiser = await Server.SignedInAsync();
        var invited = await Server.SignedInAsync("admin@company.example");
        // The meeting starts at 09:00 UTC two days ahead, so it is in the future when it is moved
        // a day later.
        var start = DateTime.UtcNow.Date.AddDays(2).AddHours(9);
        var saved = await organiser.CreateAsync(Base + "/meetings", new
        {
            title = "Site visit plan", startUtc = start, endUtc = start.AddHours(1),
            attendeeIds = new[] { await IdOfAsync(organiser, "admin@company.example") }
        });
        var id = saved["meeting"]!.Id();
        // The invited user accepts before the move. The status read afterwards shows the answer is
        // kept through an update that changes the times.
        Assert.Equal(HttpStatusCode.OK, (await invited.PostAsJsonAsync($"{Base}/meetings/{id}/respond", new { status = "Accepted" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await organiser.PutAsJsonAsync($"{Base}/meetings/{id}",
            new { title = "Site visit plan", startUtc = start.AddDays(1), endUtc = start.AddDays(1).AddHours(1), attendeeIds = new[] { await IdOfAsync(organiser, "admin@company.example") } })).StatusCode);
        Assert.Equal("Accepted", (string)(await invited.GetJsonAsync($"{Base}/meetings/{id}"))["myStatus"]!);

        // joinUrl is absolute, so only its path is requested through the test client.
        var join = new Uri((string)saved["meeting"]!["joinUrl"]!).AbsolutePath;
        Assert.Contains("Site visit plan", await invited.GetStringAsync(join));
        Assert.Equal(HttpStatusCode.OK, (await organiser.DeleteAsync($"{Base}/meetings/{id}")).StatusCode);
        // After the meeting is deleted, the same room path still answers but shows that no meeting
        // is there.
        Assert.Contains("There is no meeting of yours in this room", await invited.GetStringAsync(join));
    }

    [Fact]
    public async Task A_message_counts_unread_until_the_channel_is_read()
    {
        var sender = await Server.SignedInAsync();
        var reader = await Server.SignedInAsync("admin@company.example");
        // Opening a direct chat with the reader returns the channelId used for both posting and
        // counting.
        var channel = (int)(await (await sender.PostAsJsonAsync(Base + "/chat/direct",
            new { userId = await IdOfAsync(sender, "admin@company.example") })).JsonAsync())["channelId"]!;
        await sender.CreateAsync($"{Base}/chat/channels/{channel}/messages", new { text = "Are the drawings ready?" });
        // Reads the whole channel list again on each call, so it sees the current unread count.
        async Task<int> UnreadAsync() =>
            (int)(await reader.GetJsonAsync(Base + "/chat/channels")).AsArray().First(c => c!.Id() == channel)!["unread"]!;

        Assert.Equal(1, await UnreadAsync());
        // Marking the channel read is a POST with no body.
        Assert.Equal(HttpStatusCode.OK, (await reader.PostAsync($"{Base}/chat/channels/{channel}/read", null)).StatusCode);
        Assert.Equal(0, await UnreadAsync());
    }

    [Fact]
    public async Task A_ticket_is_taken_resolved_and_accepted_then_its_state_refuses_another_resolve()
    {
        var requester = await Server.SignedInAsync("admin@company.example");
        var support = await Server.SignedInAsync();
        // The admin account raises the ticket, and the default account handles it as support.
        var id = (await requester.CreateAsync(Base + "/tickets", new { subject = "Cannot print invoices" }))["ticket"]!.Id();
        async Task<HttpResponseMessage> StepAsync(HttpClient client, string step, object body) =>
            await client.PostAsJsonAsync($"{Base}/tickets/{id}/{step}", body);

        Assert.Equal(HttpStatusCode.OK, (await StepAsync(support, "take", new { })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await StepAsync(support, "resolve", new { note = "Driver reinstalled." })).StatusCode);
        // Accepting with a rating and feedback closes the ticket.
        var closed = await (await StepAsync(requester, "accept", new { rating = 4, feedback = "Quick." })).JsonAsync();
        Assert.Equal("Closed", (string)closed["ticket"]!["statusText"]!);

        // Once closed, a second resolve is answered with 400. The error is listed under the id
        // key.
        var refused = await (await StepAsync(support, "resolve", new { note = "Again." })).JsonAsync(HttpStatusCode.BadRequest);
        Assert.Equal("This ticket is already resolved or closed.", (string)refused["errors"]!["id"]![0]!);
    }
}

/// <summary>Start-ups of their own with the demo request form offered.</summary>
public sealed class DemoRequestStartTests
{
    [Fact]
    public async Task With_demo_requests_on_the_administration_menu_leads_to_the_demo_request_form()
    {
        // Each test starts and disposes its own server. The configuration override turns the demo
        // request form on.
        await using var server = await Server.StartAsync(("DemoRequests__Enabled", "true"));
        var client = await server.SignedInAsync();
        // The home page links to the form, which is served at its own path.
        Assert.Contains("href=\"/demo-request\"", await client.GetStringAsync("/"));
        var form = await client.GetAsync("/demo-request");
        Assert.Equal(HttpStatusCode.OK, form.StatusCode);
        Assert.EndsWith("/demo-request", form.RequestMessage!.RequestUri!.AbsolutePath);
    }

    [Fact]
    public async Task With_collaboration_off_its_pages_are_not_found_beside_the_demo_request_form()
    {
        // Collaboration is switched off while the demo form stays on. This shows the two are
        // switched separately.
        await using var server = await Server.StartAsync(("Features__Collaboration", "false"), ("DemoRequests__Enabled", "true"));
        var client = await server.SignedInAsync();
        // A meeting room path is not found either, whatever the room name.
        foreach (var page in new[] { "/chat", "/meetings", "/support/tickets", "/meeting/x" })
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync(page)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/demo-request")).StatusCode);
    }
}
