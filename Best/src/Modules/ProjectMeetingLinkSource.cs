/*
 * Searches Contracting projects for something a meeting can be linked to. Each call opens its own
 * short-lived context and filters by name or serial number only when the text is not blank. It
 * returns at most 200 links, highest Id first, each labelled "serial - name".
 */
using Best.Core.Collaboration;
using Contracting.Data;
using Contracting.Models;
using Microsoft.EntityFrameworkCore;

namespace Best.Modules;

/// <summary>
/// Offers Contracting's projects as the thing a meeting is linked to,
/// newest first.
/// </summary>
public sealed class ProjectMeetingLinkSource : IMeetingLinkSource
{
   private IDbContextFactory<ContractingDbContext> db;

   public ProjectMeetingLinkSource(IDbContextFactory<ContractingDbContext> dbFactory) =>
      db = dbFactory;

   public string Kind => "Project";

   public async Task<IReadOnlyList<MeetingLink>> SearchAsync(string text)
   {
      await using var context = await db.CreateDbContextAsync();
      IQueryable<Project> query = context.Projects.AsNoTracking();
      if (!string.IsNullOrWhiteSpace(text))
         query = query.Where(p => p.Name.Contains(text) || p.SerialNumber.Contains(text));

      // Sorting by Id before Take keeps the 200 highest Ids. The projection reads only the three
      // columns the label needs.
      var found = await query.OrderByDescending(p => p.Id)
         .Take(200)
         .Select(p => new { p.Id, p.SerialNumber, p.Name })
         .ToListAsync();
      return found.Select(p => new MeetingLink(Kind, p.Id, $"{p.SerialNumber} - {p.Name}")).ToList();
   }
}
