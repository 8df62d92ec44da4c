/*
 * Turns a ticket status into the words the tickets page shows. Any value not listed, Closed
 * included, reads as "Closed".
 */
using Best.Core.Support;

namespace Best.Core.Components.Pages.Collaboration;

/// <summary>How the tickets page words a ticket's status.</summary>
public partial class TicketsStatus
{
    public static string Text(TicketStatus status) => status switch
    {
        TicketStatus.Open => "Waiting for support",
        TicketStatus.InProgress => "Being worked on",
        TicketStatus.WaitingForUser => "Waiting for your reply",
        TicketStatus.Resolved => "Resolved - accept or reopen",
        _ => "Closed"
    };
}
