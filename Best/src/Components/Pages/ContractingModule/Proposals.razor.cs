/*
 * Provides the proposals register and editor on top of the generic entry page, with each proposal
 * holding an ordered list of work lines, some of them section headings. OnLoadedAsync caches
 * projects and stage templates, and DisplayName, the template picker and the editor read them from
 * memory. A proposal is either linked to a project or is "express", carrying prospect details
 * instead. Before a save, validation, line renumbering and totals run, and UpdateAsync brings the
 * stored lines into line with the edited ones. New proposals can then be printed, and express ones
 * can be assigned to a project or converted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Best.Components.Printing;
using Best.Controls;
using Best.Core.Components.Entry;
using Best.Core.Entry;
using Best.Printing;
using Contracting.Data;
using Contracting.Models;
using DevExpress.Blazor;
using DevExpress.XtraReports.UI;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Best.Core.Components;

namespace Best.Components.Pages.ContractingModule;

[Authorize(Policy = "PageAccess")]
[Route("/contracting/proposals")]
public partial class Proposals : EntryPage<Proposal, ContractingDbContext>
{
    /// <summary>
    /// Projects with their customers, kept for name and category lookups; it stays empty until
    /// OnLoadedAsync has run.
    /// </summary>
    private List<Project> projects = [];
    private Printing.PrintAfterSavePrompt? printPrompt;
    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Proposal No", e => e.SerialNumber),
        Col("Date", e => e.ProposalDate),
        Col("Customer", e => e.CustomerName),
        Col("Project", e => e.ProjectName),
        Col("Status", e => e.Status),
        Col("Total", e => e.Total),
        Col("Created", e => e.CreatedLocal),
        Col("Updated", e => e.UpdatedLocal),
    ];

    [Inject] private NavigationManager Navigation { get; set; } = null!;
    private List<StageTemplate> templates = [];
    private StageTemplate? chosenTemplate;
    private decimal templateValue;
    private EntryScreen? screen;
    protected override string SequenceKey => "Proposal";
    protected override string SerialPrefix => "E";
    protected override string EntityLabel => "proposal";
    /// <summary>
    /// Falls back to the serial number when an express proposal has no prospect name, or when the
    /// linked project is not in the cached list.
    /// </summary>
    protected override string DisplayName(Proposal entity) =>
        entity.IsExpress ? entity.ProspectName ?? entity.SerialNumber
            : projects.FirstOrDefault(p => p.Id == entity.ProjectId)?.Name ?? entity.SerialNumber;
    protected override IQueryable<Proposal> ApplySearch(IQueryable<Proposal> query, string text)
    {
        // Escapes LIKE wildcards so typed characters match literally, e.g. "50%" becomes
        // "%50[%]%". The bracket must be escaped first, or the brackets added for % and _ would be
        // escaped again.
        string pattern = "%" + text.Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]") + "%";
        return query.Where(p => EF.Functions.Like(p.SerialNumber, pattern)
            || EF.Functions.Like(p.ProspectName, pattern)
            || EF.Functions.Like(p.ProspectPhone, pattern)
            || EF.Functions.Like(p.ProspectLocation, pattern)
            || EF.Functions.Like(p.Project.Name, pattern)
            || EF.Functions.Like(p.Project.Customer.Name, pattern));
    }

    /// <summary>
    /// Project and Customer are included because the search filters on their names; the Id
    /// tie-break keeps the order stable when two rows share a creation time.
    /// </summary>
    protected override IQueryable<Proposal> Query(ContractingDbContext context) => context.Proposals
        .Include(p => p.Project).ThenInclude(p => p.Customer)
        .Include(p => p.Lines)
        .OrderByDescending(p => p.CreatedUtc).ThenByDescending(p => p.Id);

    /// <summary>
    /// Pairs proposal field names with the selectors of their input elements.
    /// </summary>
    private static readonly (string Field, string ElementId)[] ValidatedFields =
    [
        (nameof(Proposal.ProjectIdOrZero), "#proposalProjectInput"),
        (nameof(Proposal.ProspectName), "#proposalProspectNameInput"),
        (nameof(Proposal.ProspectPhone), "#proposalProspectPhoneInput"),
        (nameof(Proposal.AdvancePercent), "#proposalAdvanceInput"),
        (nameof(Proposal.ProgressPercent), "#proposalProgressInput"),
        (nameof(Proposal.CompletionPercent), "#proposalCompletionInput"),
    ];

    private static void ClearRuleMessages(Microsoft.AspNetCore.Components.Forms.EditContext? editContext)
    {
        if (editContext is null)
        {
            return;
        }
        // Switching mode invalidates the other set of required fields - its old messages must not linger.
        object model = editContext.Model;
        // NotifyFieldChanged makes the form's validator check each of these fields again, which
        // replaces or drops any message left from the other mode.
        foreach (string field in new[] { nameof(Proposal.ProjectId), nameof(Proposal.ProjectIdOrZero), nameof(Proposal.ProspectName) })
        {
            editContext.NotifyFieldChanged(new Microsoft.AspNetCore.Components.Forms.FieldIdentifier(model, field));
        }
    }

    // The conversion deals with two records, so it stays on the list and navigates once both exist.
    private bool convertVisible;
    private void OnConvertedAsync(ExpressConversionResult result)
    {
        // The serial is escaped so any character in it survives the query string.
        Navigation.NavigateTo($"/contracting/projects?open={Uri.EscapeDataString(result.ProjectSerial)}");
    }
    protected override async Task AfterSavedAsync(Proposal entity, bool wasEditing)
    {
        // Printing is optional - the prompt appears only once the proposal exists.
        if (!wasEditing && printPrompt is not null)
        {
            // Edits of an existing proposal get no prompt.
            await printPrompt.OfferAsync(entity.Id, entity.SerialNumber);
        }
    }

    protected override async Task OnLoadedAsync(ContractingDbContext context)
    {
        // The lookups are read-only, so they are loaded without change tracking.
        projects = await context.Projects.AsNoTracking()
            .Include(p => p.Customer).OrderBy(p => p.Id).ToListAsync();
        templates = await StageTemplateService.ListAsync(DbFactory);
    }

    /// <summary>
    /// Express proposals, and proposals whose project is not cached, get templates for the default
    /// category.
    /// </summary>
    private List<StageTemplate> ProposalTemplates
        => StageTemplateService.For(templates, Entity.IsExpress ? default(ProjectCategory)
            : projects.FirstOrDefault(p => p.Id == Entity.ProjectId)?.Category ?? default(ProjectCategory));

    // Adding to a schedule that is all blank is the common case - replace the blank lines rather than stack
    // every template on top of one another.
    private void AddFromTemplate()
    {
        if (chosenTemplate is null || chosenTemplate.Lines.Count == 0)
        {
            return;
        }
        // A line counts as blank when it has no description and a zero rate and quantity. The
        // heading and blank line seeded by CreateNew both qualify, so a fresh proposal is replaced
        // outright.
        if (Entity.Lines.All(l => string.IsNullOrWhiteSpace(l.Description) && l.Rate == 0 && l.Quantity == 0))
        {
            Entity.Lines.Clear();
        }
        // New lines continue after the highest existing sort order, e.g. orders 1, 2 and 5 give 6.
        int nextSort = Entity.Lines.Count == 0 ? 1 : Entity.Lines.Max(l => l.SortOrder) + 1;
        Entity.Lines.AddRange(StageRules.BuildProposalLines(chosenTemplate, templateValue, nextSort));
        // Only percentage-based template lines depend on the typed value, so the warning appears
        // only when one exists and the value is zero or less.
        if (templateValue <= 0 && chosenTemplate.Lines.Any(l => l.Percent > 0))
        {
            ToastService.ShowToast(new ToastOptions
            {
                Text = "No value was typed, so every stage line starts at 0 - enter the rates.",
                RenderStyle = ToastRenderStyle.Warning,
                ShowCloseButton = true,
            });
        }
    }

    /// <summary>
    /// Math.Round uses banker's rounding by default, e.g. 10% of 12,345.67 is 1,234.567 and becomes
    /// 1,234.57, while 0.125 would become 0.12.
    /// </summary>
    private decimal Milestone(decimal percent) => Math.Round(Entity.LinesTotal * percent / 100m, 2);

    protected override Proposal CreateNew() => new()
    {
        Lines =   // pre-seeded with a heading and a blank line
        [
            new ProposalLine { SortOrder = 1, IsSectionHeader = true, },
            new ProposalLine { SortOrder = 2, },
        ],
    };
    /// <summary>
    /// Lines are copied into new objects in sort order, so edits on the copy leave the source's
    /// lines untouched. The Project navigation is not copied.
    /// </summary>
    protected override Proposal Clone(Proposal source) => new()
    {
        Id = source.Id,
        SerialNumber = source.SerialNumber,
        CreatedUtc = source.CreatedUtc,
        UpdatedUtc = source.UpdatedUtc,
        ProjectId = source.ProjectId,
        IsExpress = source.IsExpress,
        ProspectName = source.ProspectName,
        ProspectPhone = source.ProspectPhone,
        ProspectLocation = source.ProspectLocation,
        ProposalDate = source.ProposalDate,
        Status = source.Status,
        AdvancePercent = source.AdvancePercent,
        ProgressPercent = source.ProgressPercent,
        CompletionPercent = source.CompletionPercent,
        Notes = source.Notes,
        ShowBankDetails = source.ShowBankDetails,
        Total = source.Total,
        Lines = [.. source.Lines.OrderBy(l => l.SortOrder)
            .Select(l => new ProposalLine
            {
                Id = l.Id,
                ProposalId = l.ProposalId,
                SortOrder = l.SortOrder, IsSectionHeader = l.IsSectionHeader, Description = l.Description,
                Quantity = l.Quantity, Unit = l.Unit, Rate = l.Rate,
            })],
    };
    /// <summary>
    /// Only user-editable values go into the fingerprint, so ids, serial, timestamps and the
    /// derived Total never make a proposal look changed.
    /// </summary>
    protected override string Fingerprint(Proposal e) => string.Join("|",
        e.ProjectId, e.IsExpress, e.ProspectName, e.ProspectPhone, e.ProspectLocation,
        e.ProposalDate, e.Status, e.AdvancePercent, e.ProgressPercent, e.CompletionPercent, e.Notes,
        e.ShowBankDetails,
        string.Join(";", e.Lines.OrderBy(l => l.SortOrder)
            .Select(l => $"{l.IsSectionHeader}:{l.Description}:{l.Quantity}:{l.Unit}:{l.Rate}")));
    protected override Task<bool> ValidateBeforeSaveAsync()
    {
        // Headings alone do not make a proposal.
        if (!Entity.Lines.Any(l => !l.IsSectionHeader))
        {
            ShowError("Add at least one line of work to the proposal.");
            return Task.FromResult(false);
        }
        // This check covers headings as well as work lines.
        if (Entity.Lines.Any(l => string.IsNullOrWhiteSpace(l.Description)))
        {
            ShowError("Every line needs a description.");
            return Task.FromResult(false);
        }
        if (Entity.Lines.Where(l => !l.IsSectionHeader).FirstOrDefault(l => l.Quantity < 0 || l.Rate < 0)
            is { } negative)
        {
            // The line is named by its current sort order, before PrepareForSave renumbers the
            // lines.
            ShowError($"Line {negative.SortOrder}: the quantity and the rate cannot be negative.");
            return Task.FromResult(false);
        }
        return Task.FromResult(true);
    }
    protected override void PrepareForSave(Proposal entity)
    {
        // Express proposals are not tied to any project until one is assigned.
        if (entity.IsExpress)
        {
            entity.ProjectId = null;
        }
        int order = 1;
        foreach (ProposalLine line in entity.Lines.OrderBy(l => l.SortOrder).ToList())
        {
            line.SortOrder = order++;
            line.Description = line.Description.Trim();
        }
        // Recalculate runs after the descriptions are trimmed and the lines renumbered.
        entity.Recalculate();
    }
    protected override async Task UpdateAsync(ContractingDbContext context, Proposal entity)
    {
        // Stored line ids missing from the edited proposal belong to lines the user removed.
        var existing = await context.ProposalLines.Where(l => l.ProposalId == entity.Id).Select(l => l.Id).ToListAsync();
        var kept = entity.Lines.Select(l => l.Id).ToHashSet();
        foreach (int id in existing.Where(id => !kept.Contains(id)))
        {
            // A stub holding only the key is enough to delete the row without loading it.
            context.Remove(new ProposalLine { Id = id });
        }
        foreach (ProposalLine line in entity.Lines)
        {
            // Lines added in the editor need the parent key set before the save.
            line.ProposalId = entity.Id;
        }
        // For a graph with store-generated keys, Update marks lines whose key is unset as added
        // and the rest as modified.
        context.Update(entity);
    }
    private bool assignPopupVisible;  // assign an express proposal to a project, without leaving the proposal

    // The same customer/project shortcut the Projects register uses, pre-filled from what the prospect gave us.
    private async Task AssignToProjectAsync(int projectId)
    {
        assignPopupVisible = false;
        // The lookups are refreshed before the switch, and the save that follows persists the
        // assignment at once.
        await ReloadLookupsAsync();
        Entity.IsExpress = false;
        Entity.ProjectId = projectId;
        await SaveAsync();
    }

    // The Receipts register raises a customer receipt already adjusted against a project, and the advance
    // carried in the contract is the natural thing to pre-fill with.
    private void RecordAdvance()
    {
        // The projectId value is left empty while the proposal has no project.
        Navigation.NavigateTo(
            $"/contracting/receipts?projectId={Entity.ProjectId}&amount={Entity.AdvanceAmount}"
            + $"&towards={Uri.EscapeDataString("ADVANCE - PROPOSAL " + Entity.SerialNumber)}");
    }

    /// <summary>
    /// Does nothing when the print prompt component is not yet available.
    /// </summary>
    private Task PrintNowAsync() => printPrompt?.PrintNowAsync(Entity.Id, Entity.SerialNumber) ?? Task.CompletedTask;
}
