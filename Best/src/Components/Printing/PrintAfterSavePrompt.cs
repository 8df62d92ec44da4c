/*
 * Offers to print a document that was just saved and, when the user agrees, sends it to PrintFlow.
 * OfferAsync reads the company settings, stores the document id, serial and printer name, and
 * shows the confirm dialog only when AskToPrintAfterSave is set. PrintNowAsync stores the same
 * values and prints without asking. The dialog text and PrintAsync read those fields later, so one
 * of these entry points has to run before a print. Failures while reading settings or printing are
 * logged as warnings and are not thrown to the caller.
 */
using Best.Components.Pages.HumanResourceModule.StaffDevelopment;
using Best.Controls;
using Best.Core.Data;
using Best.Printing;
using Contracting.Data;
using Contracting.Models;
using HumanResource.Reports.Development;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Security.Claims;

namespace Best.Components.Printing;

/// <summary>
/// A confirm dialog asking to print right after a save. Shown only when the setting is on.
/// The host calls OfferAsync once a document has been saved; confirming runs the whole flow.
/// </summary>
public class PrintAfterSavePrompt : ComponentBase
{
    /// <summary>Which kind of document to print.</summary>
    [Parameter, EditorRequired] public PrintDocumentKind Kind { get; set; }

    /// <summary>The signed-in user, used to brand the report with that user's own colour.</summary>
    [CascadingParameter] private Task<AuthenticationState>? AuthenticationStateTask { get; set; }

    [Inject] private IServiceProvider Services { get; set; } = null!;
    [Inject] private ILogger<PrintAfterSavePrompt> Logger { get; set; } = null!;
    [Inject] private PrintFlow Flow { get; set; } = null!;
    [Inject] private UserPreferencesCache Preferences { get; set; } = null!;
    [Inject] private IDbContextFactory<ContractingDbContext> DbFactory { get; set; } = null!;

    /// <summary>
    /// The dialog is bound to visible in both directions: its VisibleChanged callback writes the
    /// value back, and PrintAsync and DeclineAsync clear it.
    /// </summary>
    private bool visible;
    private int documentId;
    private string serial = string.Empty;
    private string printerName = string.Empty;

    /// <summary>
    /// SaleBill gets a label with a space in it; any other kind shows its enum name unchanged. The
    /// label is used in the dialog text and in the print job's name.
    /// </summary>
    private string Label => Kind == PrintDocumentKind.SaleBill ? "Sale Bill" : Kind.ToString();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ConfirmDialog>(0);
        builder.AddComponentParameter(1, "HeaderText", "Print now?");
        builder.AddComponentParameter(2, "CssClass", "print-now-popup");
        builder.AddComponentParameter(3, "ConfirmText", "Yes");
        builder.AddComponentParameter(4, "CancelText", "No");
        builder.AddComponentParameter(5, "ConfirmCssClass", "print-yes-btn");
        builder.AddComponentParameter(6, "CancelCssClass", "print-no-btn");
        builder.AddComponentParameter(7, "OnConfirm", EventCallback.Factory.Create(this, PrintAsync));
        builder.AddComponentParameter(8, "OnCancel", EventCallback.Factory.Create(this, DeclineAsync));
        builder.AddComponentParameter(9, "Visible", visible);
        builder.AddComponentParameter(10, "VisibleChanged",
            EventCallback.Factory.Create<bool>(this, (bool value) => visible = value));
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(12, "div");
            content.AddAttribute(13, "class", "p-1");

            content.OpenElement(14, "p");
            content.AddAttribute(15, "class", "print-now-text mb-1");
            content.AddContent(16, "Print this ");
            content.AddContent(17, Label);
            content.AddContent(18, " now?");
            content.CloseElement();

            content.OpenElement(20, "p");
            content.AddAttribute(21, "class", "small text-muted mb-0");
            content.AddContent(22, serial);
            content.AddContent(23, " - ");
            // An empty or whitespace printer name is shown as "default printer". OfferAsync stores
            // an empty name when PrinterName is null.
            content.AddContent(24, string.IsNullOrWhiteSpace(printerName) ? "default printer" : printerName);
            content.CloseElement();

            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>Offers to print a document that was just saved.</summary>
    public async Task OfferAsync(int id, string serialNumber)
    {
        try
        {
            var company = await CompanySettings.GetAsync(DbFactory);
            // With the setting off, the method returns before it changes any field, so the dialog
            // stays hidden and the values from the previous document are kept.
            if (!company.AskToPrintAfterSave) return;

            documentId = id;
            serial = serialNumber;
            printerName = company.PrinterName ?? string.Empty;

            visible = true;
            // InvokeAsync runs the re-render through the component's dispatcher, so the call also
            // works when the host makes it from outside the renderer's synchronization context.
            await InvokeAsync(StateHasChanged);
        }
        catch (Exception ex)
        {
            // Offering to print is a convenience and must never block the save.
            Logger.LogWarning(ex, "Could not offer to print {Kind} {Serial}", Kind, serialNumber);
        }
    }

    /// <summary>Prints straight away, without the confirm step.</summary>
    public async Task PrintNowAsync(int id, string serialNumber)
    {
        try
        {
            var company = await CompanySettings.GetAsync(DbFactory);
            documentId = id;
            serial = serialNumber;
            printerName = company.PrinterName ?? string.Empty;
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Could not read the printer for {Kind} {Serial}", Kind, serialNumber);
        }
        // If the settings read fails, the failure is only logged and printing still goes ahead.
        await PrintAsync();
    }

    /// <summary>
    /// Declining only hides the dialog; the stored id, serial and printer name stay until the next
    /// offer.
    /// </summary>
    private Task DeclineAsync()
    {
        visible = false;
        return Task.CompletedTask;
    }

    private async Task PrintAsync()
    {
        // The dialog is hidden and re-rendered before the awaits below, so it closes while the
        // print job runs.
        visible = false;
        StateHasChanged();

        try
        {
            // Without a cascaded authentication state the user is null, and that null is passed on
            // to the colour and letterhead lookups.
            var user = AuthenticationStateTask is null ? null : (await AuthenticationStateTask).User;
            var brand = await UserBrandColor.GetAsync(Preferences, user);

            // Only sale bills carry a letterhead; every other kind passes null to PrintJob.
            var letterhead = Kind == PrintDocumentKind.SaleBill
                ? await DevelopmentLetterhead.GetAsync(Services, user)
                : null;
            var job = new PrintJob(Kind, documentId, brand, letterhead);

            // The last argument names the job: "Sale Bill" with serial "S-12" gives "Sale Bill
            // S-12".
            await Flow.RunAsync(job, printerName, $"{Label} {serial}");
        }
        catch (Exception ex)
        {
            // Saving already succeeded, so a print problem must not surface as a save error.
            Logger.LogWarning(ex, "Print now for {Kind} {Serial} failed", Kind, serial);
        }
    }
}
