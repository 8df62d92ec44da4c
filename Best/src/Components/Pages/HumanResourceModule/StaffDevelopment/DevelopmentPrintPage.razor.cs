/*
 * Shows a DevExpress print preview of one staff development document inside the shared report
 * viewer frame. The route's Kind segment is looked up in a table that gives the report kind, the
 * page caption and the back link. OnParametersSetAsync clears the old result, finds the user and
 * the trainee ids visible to them, then builds the report in a new database context.
 * BuildRenderTree shows the viewer, an empty-state message or a still-loading frame, depending on
 * the report and loaded fields. When DevelopmentLetterhead.Enabled is false, the page renders only
 * NotFoundContent and loads nothing.
 */
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;
using Best.Controls;
using Best.Core.Components;
using Best.Core.Components.Layout;
using Best.Core.Components.Pages;
using DevExpress.Blazor.Reporting;
using DevExpress.XtraReports;
using DevExpress.XtraReports.UI;
using HumanResource.Data;
using HumanResource.Reports.Development;
using HumanResource.Services.Development;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Best.Components.Pages.HumanResourceModule.StaffDevelopment;

/// <summary>
/// Renders one development document for DevExpress print preview, in the shared
/// report-viewer-frame. A single route serves all six kinds; `kind` picks the report.
/// </summary>
[Authorize(Policy = "PageAccess")]
[Route("/human-resource/development-print/{Kind}/{Id:int}")]
[DevelopmentPrintPage.NoPrerenderMode]
public class DevelopmentPrintPage : ComponentBase
{
    /// <summary>
    /// Keys ignore case, so "Plan" and "PLAN" find the same entry; a kind not in the table ends
    /// loading with no report, which shows the empty state.
    /// </summary>
    private static readonly Dictionary<string, (DevelopmentDocumentKind Kind, string Caption, string BackUrl, string BackCaption)> Kinds =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["plan"] = (DevelopmentDocumentKind.Plan, "Development plan", "/human-resource/development-plans", "Development Plans"),
            ["progress"] = (DevelopmentDocumentKind.Progress, "Progress report", "/human-resource/progress-reports", "Progress Reports"),
            ["review"] = (DevelopmentDocumentKind.Review, "Review meeting", "/human-resource/review-meetings", "Review Meetings"),
            ["committee"] = (DevelopmentDocumentKind.Committee, "Minutes of meeting", "/human-resource/committee-meetings", "Committee Meetings"),
            ["promotion"] = (DevelopmentDocumentKind.Promotion, "Promotion form", "/human-resource/promotions", "Promotions"),
            ["redesignation"] = (DevelopmentDocumentKind.Redesignation, "Redesignation memo", "/human-resource/redesignations", "Redesignations"),
        };

    [Parameter] public string Kind { get; set; } = string.Empty;
    [Parameter] public int Id { get; set; }
    /// <summary>
    /// The db factory, trainee scope and HR flag below are resolved from this provider each time
    /// their property is read.
    /// </summary>
    [Inject] private IServiceProvider Services { get; set; } = default!;
    [CascadingParameter] private Task<AuthenticationState>? AuthenticationStateTask { get; set; }

    private IDbContextFactory<HumanResourceDbContext> DbFactory => Services.GetRequiredService<IDbContextFactory<HumanResourceDbContext>>();
    private TraineeScope Scope => Services.GetRequiredService<TraineeScope>();
    private bool HrEnabled => DevelopmentLetterhead.Enabled(Services);

    /// <summary>
    /// A null report with loaded false means loading is still running; a null report with loaded
    /// true means the kind or record was not found.
    /// </summary>
    private XtraReport? report;
    private bool loaded;
    /// <summary>
    /// These defaults stay until a known kind replaces them; an unknown kind leaves whatever values
    /// were set last.
    /// </summary>
    private string caption = "Print preview";
    private string backUrl = "/human-resource";
    private string backCaption = "Staff Development";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!HrEnabled)
        {
            builder.OpenComponent<NotFoundContent>(0);
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<PageTitle>(1);
        // The page title is passed as a child-content fragment, so it carries the same caption as
        // the header.
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(title => title.AddContent(3, caption)));
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(5);
        builder.AddComponentParameter(6, "Title", caption);
        builder.CloseComponent();

        builder.OpenComponent<ReportViewerFrame>(8);
        builder.AddComponentParameter(9, "BackUrl", backUrl);
        builder.AddComponentParameter(10, "BackCaption", backCaption);
        builder.AddComponentParameter(11, "BackLinkId", "printBackLink");
        builder.AddComponentParameter(12, "Loaded", loaded);
        builder.AddComponentParameter(13, "LoadingText", "Preparing the printout...");
        builder.AddAttribute(14, "ChildContent", (RenderFragment)(content =>
        {
            // A built report is wrapped in a div and handed to DxReportViewer as IReport, and
            // nothing else is rendered inside the frame.
            if (report is not null)
            {
                content.OpenElement(15, "div");
                content.AddAttribute(16, "class", "report-viewer-page");
                content.OpenComponent<DxReportViewer>(17);
                content.AddComponentParameter(18, "Report", (IReport)report);
                content.AddComponentParameter(19, "CssClass", "report-viewer-frame");
                content.CloseComponent();
                content.CloseElement();
                return;
            }

            // The not-found message appears only once loading has finished, so a load still in
            // progress shows no message.
            if (loaded)
            {
                content.OpenComponent<EmptyState>(20);
                content.AddComponentParameter(21, "Text", "That record does not exist, or it is not one of yours.");
                content.AddComponentParameter(22, "Id", "printNotFound");
                content.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    protected override async Task OnParametersSetAsync()
    {
        // Match the pages that link here: no HR, no report, just the not found state.
        if (!HrEnabled) return;
        // Resetting on every parameter change keeps the previous document off screen while a new
        // Id or kind is loading.
        loaded = false;
        report = null;
        if (!Kinds.TryGetValue(Kind, out var entry))
        {
            loaded = true;
            return;
        }

        caption = entry.Caption;
        backUrl = entry.BackUrl;
        backCaption = entry.BackCaption;

        // Without a cascaded authentication state, an empty ClaimsPrincipal with no identity is
        // used.
        var user = AuthenticationStateTask is null
            ? new ClaimsPrincipal()
            : (await AuthenticationStateTask).User;

        // The ids visible to this user go to the report builder with Id; if the builder returns
        // null, the empty-state message is shown.
        var visible = await Scope.IdsForAsync(user);

        // The context is disposed when the method returns, after BuildDocumentAsync has finished
        // with it.
        await using var context = await DbFactory.CreateDbContextAsync();
        report = await DevelopmentReportCatalog.BuildDocumentAsync(
            context, entry.Kind, Id, visible, await DevelopmentLetterhead.GetAsync(Services, user));
        loaded = true;
    }

    /// <summary>
    /// Applies the interactive render mode with prerendering off, so the report loads only once the
    /// component is running interactively and not during a prerender pass.
    /// </summary>
    private sealed class NoPrerenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
    }
}
