/*
 * Maintains stage templates on one page: a list of templates beside an editor that always works on
 * a copy of the selected one. Loading fetches the list through StageTemplateService, picks the
 * requested template or else the first, and copies it into the editor. Line edits set the dirty
 * flag. Saving validates the copy against the loaded list, stores it with the signed-in user's
 * name and the UTC time, then reloads and reselects the returned id. Any change of the edited
 * template sets focusPending, so the next render moves keyboard focus to the first field.
 */
using Best.Core.Components;
using Best.Core.Components.Layout;
using Best.Controls;
using Contracting.Data;
using Contracting.Models;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;

namespace Best.Components.Pages.ContractingModule;

/// <summary>Where recurring stage structures are built - the maintenance of <see cref="StageTemplate"/>. A
/// project pulls one from its Stages panel; a proposal's Add-from-template picker offers the templates
/// of its own category and those for any work.</summary>
[Authorize(Policy = "PageAccess")]
[Route("/contracting/stage-templates")]
public partial class StageTemplatesPage : ComponentBase
{
    private const string RootId = "stageTemplatesRoot";

    [Inject] private ILogger<StageTemplatesPage> Logger { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private AuthenticationStateProvider Authentication { get; set; } = null!;
    [Inject] private IToastNotificationService ToastService { get; set; } = null!;
    [Inject] private IDbContextFactory<ContractingDbContext> DbFactory { get; set; } = null!;

    /// <summary>
    /// Holds the templates as last loaded, and Validate checks the edited copy against them, so the
    /// list is reloaded after every save or delete.
    /// </summary>
    private List<StageTemplate> templates = [];
    private StageTemplate? selected;
    private StageTemplate editing = new();
    private List<string> problems = [];
    private bool dirty, saving, confirmDelete;
    /// <summary>
    /// Starts true so the first render also focuses the first field.
    /// </summary>
    private bool focusPending = true;

    protected override async Task OnInitializedAsync() => await LoadAsync();

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            await JS.InvokeVoidAsync("formKeyboard.init", RootId, ".save-btn", ".reset-btn");
            await JS.InvokeVoidAsync("documentLines.init", RootId);
        }
        if (focusPending)
        {
            // Cleared before the JS call, so later renders do not pull focus back until Edit sets
            // the flag again.
            focusPending = false;
            await JS.InvokeVoidAsync("formKeyboard.focusFirstField", RootId, null);
        }
    }

    private async Task LoadAsync(int? selectId = null)
    {
        templates = await StageTemplateService.ListAsync(DbFactory);
        // Falls back to the first template when the id is null or no longer listed, and to null
        // when the list is empty, which Edit turns into a blank template.
        selected = templates.FirstOrDefault(t => t.Id == selectId) ?? templates.FirstOrDefault();
        Edit(selected);
    }

    private void Edit(StageTemplate? template)
    {
        // Edit a copy of the chosen template so the listed one stays untouched until it is saved.
        editing = template is null
            ? new StageTemplate { Lines = [new()] }
            : new StageTemplate
            {
                Id = template.Id,
                Name = template.Name,
                Description = template.Description,
                Category = template.Category,
                Lines = template.Lines.OrderBy(l => l.Sequence)
                    .Select(l => new StageTemplateLine { Name = l.Name, Description = l.Description, Percent = l.Percent }).ToList(),
            };
        // Switching templates drops the old messages and unsaved state.
        problems = [];
        dirty = false;
        focusPending = true;
    }

    private Task SelectAsync(StageTemplate template)
    {
        selected = template;
        Edit(template);
        return Task.CompletedTask;
    }

    private void StartNew()
    {
        selected = null;
        Edit(null);
    }

    private void Touch() => dirty = true;

    private void AddLine()
    {
        editing.Lines.Add(new StageTemplateLine());
        dirty = true;
    }

    private void Move(int index, int direction)
    {
        var target = index + direction;
        // For example, index 0 with direction -1 gives target -1, so the top line cannot move
        // further up and the call does nothing.
        if (target < 0 || target >= editing.Lines.Count)
            return;
        (editing.Lines[index], editing.Lines[target]) = (editing.Lines[target], editing.Lines[index]);
        dirty = true;
    }

    private void Remove(int index)
    {
        editing.Lines.RemoveAt(index);
        dirty = true;
    }

    private async Task RevertAsync()
    {
        // Reverting an unsaved new template reloads with no id, which selects the first listed
        // template.
        await LoadAsync(editing.Id == 0 ? null : editing.Id);
        // Reached only when no templates exist, where a blank template is shown again.
        if (editing.Id == 0 && selected is null)
            StartNew();
    }

    private async Task SaveAsync()
    {
        // Any problem stops the save before the saving flag is set or the database is touched.
        problems = StageTemplateService.Validate(editing, templates);
        if (problems.Count > 0)
            return;

        saving = true;
        try
        {
            var auth = await Authentication.GetAuthenticationStateAsync();
            var id = await StageTemplateService.SaveAsync(DbFactory, editing, auth.User.Identity?.Name, DateTime.UtcNow);
            ToastService.ShowToast(new ToastOptions
            {
                Text = $"Template \"{editing.Name.Trim()}\" saved.",
                RenderStyle = ToastRenderStyle.Success,
            });
            // Reloads so the list shows the stored values and the editor reselects the template by
            // the id the save returned.
            await LoadAsync(id);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Saving stage template {Name} failed", editing.Name);
            // The innermost exception's message is shown on the page, and saving is still reset by
            // the finally block.
            problems = [$"The template could not be saved: {ex.GetBaseException().Message}"];
        }
        finally
        {
            saving = false;
        }
    }

    private async Task DeleteAsync()
    {
        // Cleared first so the confirmation closes whether or not the delete succeeds.
        confirmDelete = false;
        try
        {
            await StageTemplateService.DeleteAsync(DbFactory, editing.Id);
            ToastService.ShowToast(new ToastOptions
            {
                Text = $"Template \"{editing.Name}\" deleted.",
                RenderStyle = ToastRenderStyle.Success,
            });
            // No id is passed, so the first remaining template is selected, or a blank one if none
            // remain.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Deleting stage template {Id} failed", editing.Id);
            problems = [$"The template could not be deleted: {ex.GetBaseException().Message}"];
        }
    }
}
