/*
 * Static helpers that read, filter, check and write stage templates and their ordered lines
 * through EF Core. Each database method opens its own short-lived context from the factory, so no
 * tracked state carries from one call to another. Validate returns readable messages instead of
 * throwing, and SaveAsync does not call it itself. SaveAsync replaces a template's lines on each
 * save rather than matching them.
 */
using Contracting.Models;
using Microsoft.EntityFrameworkCore;

namespace Contracting.Data
{
    /// <summary>
    /// The set of stage templates.
    /// </summary>
    public static class StageTemplateService
    {
        /// <summary>Every template, with its lines, ordered by category and name.</summary>
        public static async Task<List<StageTemplate>> ListAsync(IDbContextFactory<ContractingDbContext> factory)
        {
            await using var context = await factory.CreateDbContextAsync();
            // AsNoTracking hands callers detached copies; the filtered Include sorts each
            // template's lines by Sequence.
            return await context.StageTemplates.AsNoTracking().Include(t => t.Lines.OrderBy(l => l.Sequence))
                                               .OrderBy(t => t.Category).ThenBy(t => t.Name).ToListAsync();
        }

        /// <summary>
        /// Templates that make sense for a project of the given category, in the order they were given.
        /// </summary>
        public static List<StageTemplate> For(IEnumerable<StageTemplate> templates, ProjectCategory category)
            => templates.Where(t => t.Fits(category)).ToList();

        /// <summary>
        /// The mistakes that would make the template useless or ambiguous.
        /// </summary>
        public static List<string> Validate(StageTemplate template, IEnumerable<StageTemplate> others)
        {
            var problems = new List<string>();
            if (string.IsNullOrWhiteSpace(template.Name))
                problems.Add("The template needs a name.");
            else if (others.Any(o => o.Id != template.Id && string.Equals(o.Name.Trim(), template.Name.Trim(),
                                                                          StringComparison.OrdinalIgnoreCase)))
                problems.Add($"There is already a template called \"{template.Name.Trim()}\".");

            if (template.Lines.Count == 0)
                problems.Add("Add at least one stage.");
            if (template.Lines.Any(l => string.IsNullOrWhiteSpace(l.Name)))
                problems.Add("Every stage needs a name.");
            if (template.Lines.Any(l => l.Percent < 0 || l.Percent > 100))
                problems.Add("A stage's share must be between 0 and 100%.");
            // Shares of 60, 30 and 20 sum to 110 and are reported as 110%; a sum under 100 passes.
            if (template.Lines.Sum(l => l.Percent) > 100)
                problems.Add($"The shares add up to {template.Lines.Sum(l => l.Percent):0.##}% - more than 100%.");
            return problems;
        }

        /// <summary>Create or update a template. Returns its id.</summary>
        public static async Task<int> SaveAsync(IDbContextFactory<ContractingDbContext> factory,
            StageTemplate template, string user, DateTime nowUtc)
        {
            await using var context = await factory.CreateDbContextAsync();

            // Id 0 means a new template; a non-zero id that matches no row also falls through and
            // is inserted under a fresh id.
            StageTemplate? row = template.Id == 0 ? null
                : await context.StageTemplates.Include(t => t.Lines).FirstOrDefaultAsync(t => t.Id == template.Id);
            if (row is null)
            {
                row = new StageTemplate { CreatedUtc = nowUtc, CreatedBy = user };
                context.StageTemplates.Add(row);
            }
            else
            {
                row.UpdatedUtc = nowUtc;
                row.UpdatedBy = user;
                // Old lines are deleted and rebuilt, so line ids change on every save; the Include
                // above is what fills Lines so they can be removed.
                context.StageTemplateLines.RemoveRange(row.Lines);
                row.Lines.Clear();
            }

            row.Name = template.Name.Trim();
            row.Category = template.Category;
            row.Description = string.IsNullOrWhiteSpace(template.Description) ? null : template.Description.Trim();

            // Sequence is renumbered from 1 in the given list order, so whatever Sequence values
            // the caller's lines carry are discarded.
            int sequence = 1;
            foreach (var line in template.Lines)
                row.Lines.Add(new StageTemplateLine
                {
                    Sequence = sequence++, Name = line.Name.Trim(),
                    Description = string.IsNullOrWhiteSpace(line.Description) ? null : line.Description.Trim(),
                    Percent = line.Percent,
                });

            await context.SaveChangesAsync();
            // For a new row the id is only known after SaveChangesAsync.
            return row.Id;
        }

        /// <summary>
        /// Remove a template, with its lines.
        /// </summary>
        public static async Task DeleteAsync(IDbContextFactory<ContractingDbContext> factory, int id)
        {
            await using var context = await factory.CreateDbContextAsync();
            // An unknown id is ignored without error.
            var row = await context.StageTemplates.Include(t => t.Lines).FirstOrDefaultAsync(t => t.Id == id);
            if (row is not null) { context.StageTemplates.Remove(row); await context.SaveChangesAsync(); }
        }
    }
}
