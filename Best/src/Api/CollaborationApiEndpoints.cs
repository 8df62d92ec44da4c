/*
 * Exposes the chat, meeting and support-ticket operations of CollaborationApiService as HTTP
 * routes under /collaboration. Each of the three subgroups gets an endpoint filter that checks the
 * user against a screen in the module catalog, so every handler runs only after that check passes.
 * Handlers build a CollabCaller from the request's user and URL and hand it to the service.
 * List-style results go straight into 200 OK, while ApiOutcome results are translated by Respond.
 */
using System;
using System.Linq;
using System.Security.Claims;
using Best.Api.Contracts;
using Best.Core.Modules;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace Best.Api;

/// <summary>Thin Minimal API over <see cref="CollaborationApiService"/> —
/// route grouping, tags and screen-gating only. No collaboration logic.</summary>
public static class CollaborationApiEndpoints
{
    /// <summary>
    /// Ok becomes 200 with the value and Created becomes 201 with the value serialized as JSON.
    /// NotFound becomes a bodyless 404. Every other status falls through to a validation problem
    /// built from outcome.Errors.
    /// </summary>
    private static IResult Respond<T>(ApiOutcome<T> outcome) => outcome.Status switch
    {
        ApiStatus.Ok => Results.Ok(outcome.Value),
        ApiStatus.Created => Results.Json(outcome.Value, statusCode: StatusCodes.Status201Created),
        ApiStatus.NotFound => Results.NotFound(),
        _ => Results.ValidationProblem(outcome.Errors.ToDictionary(e => e.Key, e => e.Value)),
    };

    // Fail-closed page gating: a screen route that is missing from the module
    // catalog returns 403 instead of an open gate.
    private static TBuilder Guard<TBuilder>(this TBuilder builder, string screenRoute)
        where TBuilder : IEndpointConventionBuilder =>
        builder.AddEndpointFilter(async (context, next) =>
        {
            // The services come from the request's scope, so the registry and access service are
            // resolved fresh for each filtered request.
            var services = context.HttpContext.RequestServices;
            var registry = services.GetRequiredService<ModuleRegistry>();
            var access = services.GetRequiredService<PageAccessService>();
            // Page access must be loaded before CanOpen is consulted, which is why this await
            // comes first.
            await access.EnsureLoadedAsync();
            // A null page short-circuits the condition below, so an unknown screen route forbids
            // without calling CanOpen.
            var page = registry.FindPage(screenRoute);
            return page is not null && access.CanOpen(context.HttpContext.User, page)
                ? await next(context)
                : Results.Forbid();
        });

    /// <summary>
    /// Builds the caller identity from claims and the request on every handler call. A missing
    /// NameIdentifier claim yields an empty id rather than null.
    /// </summary>
    private static CollabCaller Caller(HttpContext http)
    {
        var user = http.User;
        // The SuperAdmin flag feeds both the second argument and the third. SuperAdmin therefore
        // implies the third flag, and Support alone sets only the third.
        var kiosk = user.IsInRole("SuperAdmin");
        var request = http.Request;
        // The last argument is an absolute base address: scheme, host, then path base, with a
        // trailing slash. With an empty path base it ends right after the host.
        return new CollabCaller(
            user.FindFirstValue(ClaimTypes.NameIdentifier) ?? string.Empty,
            kiosk,
            kiosk || user.IsInRole("Support"),
            $"{request.Scheme}://{request.Host}{request.PathBase}/");
    }

    public static void Map(RouteGroupBuilder api)
    {
        // All routes below share this prefix and the Collaboration tag. Gating is applied per
        // subgroup, not here.
        var group = api.MapGroup("/collaboration").WithTags("Collaboration");

        // Calling Guard on the group builder attaches the filter to every endpoint mapped on chat.
        var chat = group.MapGroup("/chat").Guard("/chat");
        chat.MapGet("/people", async (HttpContext http, CollaborationApiService s) =>
            Results.Ok(await s.PeopleAsync(Caller(http)))).WithName("ChatPeople");
        chat.MapGet("/channels", async (HttpContext http, CollaborationApiService s) =>
            Results.Ok(await s.ChannelsAsync(Caller(http)))).WithName("ChatChannels");
        // An absent after query value is sent to the service as 0.
        chat.MapGet("/channels/{id:int}/messages",
            async (int id, int? after, HttpContext http, CollaborationApiService s) => Respond(
                await s.MessagesAsync(Caller(http), id, after ?? 0))).WithName("ChatMessages");
        chat.MapPost("/channels/{id:int}/messages",
            async (int id, ChatSendRequest r, HttpContext http, CollaborationApiService s) =>
                Respond(await s.SendAsync(Caller(http), id, r))).WithName("ChatSend");
        chat.MapPost("/channels/{id:int}/read", async (int id, HttpContext http, CollaborationApiService s) =>
            Respond(await s.MarkReadAsync(Caller(http), id))).WithName("ChatMarkRead");
        chat.MapPost("/direct", async (DirectChatRequest r, HttpContext http, CollaborationApiService s) =>
            Respond(await s.OpenDirectAsync(Caller(http), r))).WithName("ChatOpenDirect");
        chat.MapPost("/groups", async (ChatGroupRequest r, HttpContext http, CollaborationApiService s) =>
            Respond(await s.CreateGroupAsync(Caller(http), r))).WithName("ChatCreateGroup");

        var meeting = group.MapGroup("/meetings").Guard("/meetings");
        // Both date bounds are optional query values and reach the service as null when omitted.
        meeting.MapGet("/", async (DateTime? from, DateTime? to, HttpContext http, CollaborationApiService s) =>
            Results.Ok(await s.MeetingsAsync(Caller(http), from, to))).WithName("ListMeetings");
        // This is the only meeting route that builds no caller. It is still behind the /meetings
        // screen check.
        meeting.MapGet("/links", async (CollaborationApiService s) =>
            Results.Ok(await s.MeetingLinksAsync())).WithName("MeetingLinks");
        meeting.MapGet("/{id:int}", async (int id, HttpContext http, CollaborationApiService s) =>
            Respond(await s.MeetingAsync(Caller(http), id))).WithName("GetMeeting");
        // Id 0 is how scheduling reaches the same save method as update. The route's id is passed
        // unchanged for PUT.
        meeting.MapPost("/", async (MeetingRequest r, HttpContext http, CollaborationApiService s) =>
            Respond(await s.SaveMeetingAsync(Caller(http), 0, r))).WithName("ScheduleMeeting");
        meeting.MapPut("/{id:int}", async (int id, MeetingRequest r, HttpContext http, CollaborationApiService s) =>
            Respond(await s.SaveMeetingAsync(Caller(http), id, r))).WithName("UpdateMeeting");
        meeting.MapPost("/{id:int}/respond",
            async (int id, MeetingResponseRequest r, HttpContext http, CollaborationApiService s) =>
                Respond(await s.RespondAsync(Caller(http), id, r))).WithName("RespondToMeeting");
        meeting.MapDelete("/{id:int}", async (int id, HttpContext http, CollaborationApiService s) =>
            Respond(await s.CancelMeetingAsync(Caller(http), id))).WithName("CancelMeeting");
        // Instant is a synchronous call, so this handler is not async and always answers 200 with
        // the result.
        meeting.MapPost("/instant", (HttpContext http, CollaborationApiService s) =>
            Results.Ok(s.Instant(Caller(http)))).WithName("InstantMeeting");

        // The group is mounted at /tickets but gated by the /support/tickets screen, so the two
        // paths differ on purpose of lookup only.
        var ticket = group.MapGroup("/tickets").Guard("/support/tickets");
        ticket.MapGet("/access", async (HttpContext http, CollaborationApiService s) =>
            Results.Ok(await s.TicketAccessAsync(Caller(http)))).WithName("TicketAccess");
        // The view query value is optional and passed as null when missing. The service's outcome
        // decides the status code.
        ticket.MapGet("/", async (string? view, HttpContext http, CollaborationApiService s) => Respond(
            await s.TicketsAsync(Caller(http), view))).WithName("ListTickets");
        ticket.MapGet("/feedback", async (HttpContext http, CollaborationApiService s) => Respond(
            await s.TicketFeedbackAsync(Caller(http)))).WithName("TicketFeedback");
        ticket.MapGet("/{id:int}", async (int id, HttpContext http, CollaborationApiService s) => Respond(
            await s.TicketAsync(Caller(http), id))).WithName("GetTicket");
        ticket.MapPost("/", async (TicketRequest r, HttpContext http, CollaborationApiService s) =>
            Respond(await s.RaiseTicketAsync(Caller(http), r))).WithName("RaiseTicket");
        ticket.MapPost("/{id:int}/comments",
            async (int id, TicketCommentRequest r, HttpContext http, CollaborationApiService s) =>
                Respond(await s.CommentAsync(Caller(http), id, r))).WithName("CommentOnTicket");
        // Take carries no body; only the ticket id and caller reach the service.
        ticket.MapPost("/{id:int}/take", async (int id, HttpContext http, CollaborationApiService s) =>
            Respond(await s.TakeAsync(Caller(http), id))).WithName("TakeTicket");
        ticket.MapPost("/{id:int}/assign", async (int id, TicketAssignRequest r, HttpContext http, CollaborationApiService s) =>
            Respond(await s.AssignAsync(Caller(http), id, r))).WithName("AssignTicket");
        ticket.MapPost("/{id:int}/waiting", async (int id, TicketWaitingRequest r, HttpContext http, CollaborationApiService s) =>
            Respond(await s.WaitingAsync(Caller(http), id, r))).WithName("TicketWaiting");
        ticket.MapPost("/{id:int}/resolve", async (int id, TicketNoteRequest r, HttpContext http, CollaborationApiService s) =>
            Respond(await s.ResolveAsync(Caller(http), id, r))).WithName("ResolveTicket");
        // Acceptance takes its own request type, unlike resolve and reopen, which share
        // TicketNoteRequest.
        ticket.MapPost("/{id:int}/accept", async (int id, TicketAcceptRequest r, HttpContext http, CollaborationApiService s) =>
            Respond(await s.AcceptAsync(Caller(http), id, r))).WithName("AcceptTicket");
        ticket.MapPost("/{id:int}/reopen", async (int id, TicketNoteRequest r, HttpContext http, CollaborationApiService s) =>
            Respond(await s.ReopenAsync(Caller(http), id, r))).WithName("ReopenTicket");
        // The close route maps to ForceCloseAsync and takes no body.
        ticket.MapPost("/{id:int}/close", async (int id, HttpContext http, CollaborationApiService s) =>
            Respond(await s.ForceCloseAsync(Caller(http), id))).WithName("CloseTicket");
    }
}
