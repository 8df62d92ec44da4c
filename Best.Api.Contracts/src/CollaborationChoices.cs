/*
 * Fixed option lists offered for ticket priority, meeting replies and reminder timing.
 */
namespace Best.Api.Contracts;

/// <summary>Shared choices for collaboration flows (tickets, meetings).</summary>
public static class CollaborationChoices
{
    public static readonly string[] TicketPriorities = ["Low", "Normal", "High", "Urgent"];
    public static readonly string[] MeetingReplies = ["Accepted", "Declined"];
    /// <summary>
    /// Whole minutes, ascending from 0 to 60.
    /// </summary>
    public static readonly int[] ReminderMinutes = [0, 5, 10, 15, 30, 60];
}
