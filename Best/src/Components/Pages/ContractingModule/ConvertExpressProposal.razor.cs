using Contracting.Data;
using Contracting.Models;
using DevExpress.Blazor;
using Best.Core.Components.Entry;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Best.Controls;

namespace Best.Components.Pages.ContractingModule
{
    // Turn an express proposal (a proposal written with
    // "Customer not yet entered" ticked, so it carries no customer
    // and no project) into a real project once the details are in
    // hand.
    //
    // One screen, two decisions: which customer (pick an existing one
    // or create a new one from the prospect's details on the
    // proposal) and what the project is called and where it is. The
    // site address and expected start are pre-filled and can be
    // changed.
    //
    // The proposal keeps its number and its printed copy; it is
    // linked to the new project.
    public partial class ConvertExpressProposal
    {
        private bool loaded;
        private bool busy;
        private bool wasVisible;
        private string error;
        private List<ExpressProposalRow> rows = new();
        private ExpressProposalRow selected;

        // The customer to use: 0 = create a new one from the prospect's
        // own details, otherwise an existing customer's id.
        private int customerChoice;
        private List<Choice> customerChoices = new() { new Choice(0, "New customer (from the prospect's details)") };

        // The create-customer values, pre-filled from the selected row
        // when that row is picked.
        private string customerName;
        private string customerPhone;
        private string customerLocation;

        private string projectName;
        private string siteAddress;
        private ProjectCategory category;
        private DateTime expectedStart = DateTime.Today;

        [CascadingParameter] private Task<AuthenticationState> AuthenticationStateTask { get; set; }
        [Parameter] public bool Visible { get; set; }
        [Parameter] public EventCallback<bool> VisibleChanged { get; set; }

        // The proposal to convert, when known (opened from its grid):
        // the picker then starts there instead of listing every
        // express proposal to choose from.
        [Parameter] public int? ProposalId { get; set; }

        // Fired once a conversion succeeded, so the host grid can
        // reload: the row falls off the list (it is no longer an
        // express proposal) and the project appears.
        [Parameter] public EventCallback<ExpressConversionResult> OnConverted { get; set; }

        [Inject] private ILogger<ConvertExpressProposal> Logger { get; set; }
        [Inject] private IToastNotificationService ToastService { get; set; }
        [Inject] private IDbContextFactory<ContractingDbContext> DbFactory { get; set; }

        private sealed record Choice(int Value, string Text);

        // The picker's Data (DxComboBox.Data) is typed IEnumerable<T>;
        // this page keeps the list typed as what it is.
        private IEnumerable<Choice> CustomerChoices => customerChoices;

        protected override async Task OnParametersSetAsync()
        {
            // Reload the list as the dialog opens, so a conversion
            // elsewhere or a new express proposal is not hidden behind
            // a stale load.
            if (Visible && !wasVisible)
            {
                // Tracking the last Visible value makes the load run only on the closed-to-open
                // change; other parameter updates while open keep the user's edits.
                wasVisible = true;
                await LoadAsync();
            }
            else if (!Visible)
            {
                wasVisible = false;
            }
        }

        private async Task LoadAsync()
        {
            loaded = false;
            error = null;
            selected = null;

            try
            {
                await using var context = await DbFactory.CreateDbContextAsync();
                var all = await ExpressConversion.ListUnconvertedAsync(context);

                // A given ProposalId narrows the list to that one proposal, so the grid is hidden
                // and only its form shows.
                rows = ProposalId is int only ? all.Where(r => r.ProposalId == only).ToList() : all;

                var customers = await context.Customers.AsNoTracking()
                    .Where(c => c.IsActive)
                    .OrderBy(c => c.Name)
                    .ToListAsync();

                // The list is rebuilt rather than appended to, so the "new customer" entry stays
                // first and appears once however often the dialog reloads.
                customerChoices = new List<Choice> { new(0, "New customer (from the prospect's details)") };
                customerChoices.AddRange(customers.Select(c => new Choice(c.Id, c.Display)));
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Listing the express proposals failed");
                error = "The express proposals could not be listed: " + ex.GetBaseException().Message;
                rows = new List<ExpressProposalRow>();
            }

            // Set after the catch as well, so a failed load shows the error and the empty state
            // instead of staying on "Loading...".
            loaded = true;

            // Start with the row chosen (the proposal it was opened
            // for), or the only one to convert - the common case.
            if (rows.Count == 1 || ProposalId is not null)
            {
                // With a ProposalId the list holds at most that one row; if it is no longer
                // unconverted the list is empty and FirstOrDefault gives null, which Select treats
                // as no selection.
                Select(rows.FirstOrDefault());
            }
        }

        private Task OnSelectedAsync(object item)
        {
            Select(item as ExpressProposalRow);

            return Task.CompletedTask;
        }

        // Pre-fill from the row so the common case is a single click:
        // the prospect's own details, and the location also as the
        // site address.
        private void Select(ExpressProposalRow row)
        {
            selected = row;
            error = null;

            if (row is null)
            {
                return;
            }

            // Every pick resets the form to a new customer and today's start, so values typed for
            // a previous row never carry over to another proposal.
            customerChoice = 0;
            customerName = row.ProspectName;
            customerPhone = row.Phone;
            customerLocation = row.Location;

            // With no location the project is named after the prospect alone, e.g. "Sharma"; with
            // one it becomes "Sharma - Kothrud".
            projectName = string.IsNullOrWhiteSpace(row.Location)
                ? row.ProspectName
                : $"{row.ProspectName} - {row.Location}";

            siteAddress = row.Location;
            category = default;
            expectedStart = DateTime.Today;
        }

        private async Task VisibleChangedAsync(bool visible)
        {
            // Set locally as well, so the popup hides at once even if the host does not pass
            // Visible back.
            Visible = visible;

            await VisibleChanged.InvokeAsync(visible);
        }

        private Task CloseAsync()
        {
            return VisibleChangedAsync(false);
        }

        private async Task ConvertAsync()
        {
            if (selected is null || busy)
            {
                // A second click while a conversion is still running returns here, so one proposal
                // is not converted twice; busy also disables the Convert button.
                return;
            }

            busy = true;
            error = null;

            try
            {
                // Without a cascading authentication state the conversion runs with a null user
                // id.
                var principal = AuthenticationStateTask is null ? null : await AuthenticationStateTask;
                var signedInUserId = principal?.User.Identity?.Name;

                // A customerChoice of 0 sends no customer id, which asks for a new customer built
                // from the name, phone and location fields.
                var request = new ExpressConversionRequest(
                    selected.ProposalId,
                    projectName ?? string.Empty,
                    customerChoice > 0 ? customerChoice : null,
                    customerName,
                    customerPhone,
                    customerLocation,
                    siteAddress,
                    category,
                    expectedStart);

                // ExpressConversion.ConvertAsync creates the project,
                // uses or creates the customer and links the proposal.
                var result = await ExpressConversion.ConvertAsync(DbFactory, request, signedInUserId);

                if (!result.Success)
                {
                    error = result.Error;

                    ToastService.ShowToast(new ToastOptions
                    {
                        Text = result.Error ?? "The conversion failed.",
                        RenderStyle = ToastRenderStyle.Danger,
                        ShowCloseButton = true
                    });

                    // A concurrent conversion is a normal outcome - the
                    // stale row is dropped by the reload below.
                    await LoadAsync();
                    // LoadAsync has cleared the selection and rebuilt the list, so the form shows
                    // the fresh state and the row converted elsewhere is gone.
                    return;
                }

                var customerNote = result.CustomerCreated
                    ? $"customer {result.CustomerSerial} created"
                    : $"customer {result.CustomerSerial}";

                ToastService.ShowToast(new ToastOptions
                {
                    Text = $"Proposal {selected.SerialNumber} converted: project {result.ProjectSerial} created, {customerNote}.",
                    RenderStyle = ToastRenderStyle.Success,
                    ShowCloseButton = true
                });

                // Close the dialog before reporting back: the host grid
                // reloads on the result and the converted proposal is
                // gone from its list.
                await VisibleChangedAsync(false);

                await OnConverted.InvokeAsync(result);
            }
            catch (Exception ex)
            {
                // If the reload inside the failed-result branch throws, it lands here too, with
                // selected already cleared by that reload.
                Logger.LogError(ex, "Converting express proposal {ProposalId} failed", selected.ProposalId);
                error = "The conversion failed: " + ex.GetBaseException().Message;
            }
            finally
            {
                // Cleared on every path, including the early return after a failed result, so the
                // button comes back on.
                busy = false;
            }
        }
    }
}
