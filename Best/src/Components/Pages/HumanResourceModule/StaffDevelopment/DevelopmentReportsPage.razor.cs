/*
 * Renders the report-options form, a Show report button and a report viewer inside a two-pane
 * shell, building the render tree by hand. On initialization it loads the department list once.
 * After rendering it wires keyboard handling through JavaScript and focuses the report picker
 * once. ShowAsync checks the dates, gathers the user's visible trainee ids and letterhead, and has
 * the report catalog build the chosen report, which BuildGrid hands to the viewer. The fields
 * kind, from, to and departmentId are written by the form's change callbacks and read by
 * ShowAsync, while busy and problem carry build status back to the form and grid.
 */
using Best.Controls;
using Best.Core.Components;
using Best.Core.Components.Layout;
using Best.Core.Components.Pages;

using DevExpress.Blazor;
using DevExpress.Blazor.Reporting;
using DevExpress.XtraReports;
using DevExpress.XtraReports.UI;
using HumanResource.Data;
using HumanResource.Models;
using HumanResource.Reports.Development;
using HumanResource.Services.Development;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

using System.Linq.Expressions;
using System.Security.Claims;
#nullable disable

namespace Best.Components.Pages.HumanResourceModule.StaffDevelopment;

/// <summary>
/// The Development area's reports: the officer picks a report and its options, the button builds
/// it for the trainees the officer may see, and the viewer on the right shows it; the viewer's own
/// toolbar prints and exports it.
/// </summary>
[Authorize(Policy = "PageAccess")]
[Route("/human-resource/development-reports")]
[NoPrerenderRenderMode]
public class DevelopmentReportsPage : ComponentBase
{
   /// <summary>Where the report's controls are.</summary>
   private const string RootId = "qdmsReportRoot";

   /// <summary>The report picker's input, which gets the focus.</summary>
   private const string KindElementId = "reportKindInput";

   /// <summary>The report kinds as the picker lists them: (value, text) pairs.</summary>
   private sealed record Choice(DevelopmentReportKind Value,
                                string Text);

   /// <summary>
   /// Built once per page instance with one entry per enum value, in declaration order, each
   /// captioned by the catalog's title for that kind.
   /// </summary>
   private readonly List<Choice> choices = Enum.GetValues<DevelopmentReportKind>()
      .Select(k => new Choice(k, DevelopmentReportCatalog.Title(k)))
      .ToList();

   [Inject] private IJSRuntime JS { get; set; }

   /// <summary>
   /// The properties below resolve their service from this provider on every access rather than
   /// caching it; GetRequiredService throws if the service is not registered.
   /// </summary>
   [Inject] private IServiceProvider Services { get; set; }

   /// <summary>A database the page opens per task.</summary>
   private IDbContextFactory<HumanResourceDbContext> DbFactory => Services.GetRequiredService<IDbContextFactory<HumanResourceDbContext>>();

   /// <summary>Which trainees the user may see.</summary>
   private TraineeScope Scope => Services.GetRequiredService<TraineeScope>();

   /// <summary>Whether the area is enabled in this app at all (<see cref="DevelopmentLetterhead.Enabled"/>):
   /// if not, the page shows the not-found content.</summary>
   private bool HrEnabled => DevelopmentLetterhead.Enabled(Services);

   /// <summary>
   /// May be null when no authentication state cascades to the page; ShowAsync then builds with an
   /// empty ClaimsPrincipal.
   /// </summary>
   [CascadingParameter] private Task<AuthenticationState> AuthenticationStateTask { get; set; }

   /// <summary>
   /// Empty until OnInitializedAsync finishes, so the department box has no items before then; it
   /// stays empty when the area is disabled.
   /// </summary>
   private List<PickItem> departments = [];
   private DevelopmentReportKind kind = DevelopmentReportKind.TraineesOnDevelopment;
   /// <summary>
   /// The default range runs from the first day of the current year to today, both evaluated when
   /// the page instance is created.
   /// </summary>
   private DateTime from = new(DateTime.Today.Year, 1, 1);
   private DateTime to = DateTime.Today;
   /// <summary>
   /// Null means no department filter, which the department box shows as its null text.
   /// </summary>
   private int? departmentId;
   /// <summary>
   /// True at construction, so the first OnAfterRenderAsync focuses the picker; cleared before the
   /// JavaScript call so the focus happens only once.
   /// </summary>
   private bool focusPending = true;

   /// <summary>The report the button built (<c>null</c> until then); the viewer shows it, and
   /// replaces it on the next Show report, so a stale report never lingers under a new filter.</summary>
   private XtraReport report;
   /// <summary>
   /// The message shown in the red alert under the form; ShowAsync resets it at the start of every
   /// build.
   /// </summary>
   private string problem;
   /// <summary>
   /// Set while a build runs: it disables the button, swaps the grid pane for the loading panel and
   /// makes ShowAsync ignore a second call.
   /// </summary>
   private bool busy;
   /// <summary>
   /// Mirrored two-way with the shell through the collapsed-changed callbacks, so each render
   /// passes back the user's last choice.
   /// </summary>
   private bool formCollapsed, gridCollapsed;

   /// <summary>
   /// Sequence numbers are literal constants that must stay unique and stable across renders for
   /// diffing; BuildForm uses 19–81, BuildFormActions 83–91 and BuildGrid 93–103, which is why the
   /// fragment attributes jump to 82 and 92.
   /// </summary>
   protected override void BuildRenderTree(RenderTreeBuilder builder)
   {
      // A disabled area renders only the not-found content and none of the form, button or viewer.
      if (!HrEnabled)
      {
         builder.OpenComponent<NotFoundContent>(0);
         builder.CloseComponent();
         return;
      }

      builder.OpenComponent<PageTitle>(1);
      builder.AddAttribute(2, "ChildContent", (RenderFragment)(title => title.AddContent(3, "Development Reports")));
      builder.CloseComponent();

      builder.OpenComponent<PageHeader>(5);
      builder.AddComponentParameter(6, "Title", "Development Reports");
      builder.CloseComponent();

      builder.OpenComponent<SerialEntryShell>(8);
      builder.AddComponentParameter(9, "RootId", RootId);
      // The shell's own loading state is fixed off; build progress shows in the grid pane instead,
      // driven by busy.
      builder.AddComponentParameter(10, "IsLoading", false);
      builder.AddComponentParameter(11, "AddNew", EventCallback.Factory.Create(this, (Func<Task>)StartNew));
      builder.AddComponentParameter(12, "AddNewTitle", NewEntryTitle);
      builder.AddComponentParameter(13, "AddNewIcon", "up");
      builder.AddComponentParameter(14, "EditPaneCollapsed", formCollapsed);
      builder.AddComponentParameter(15, "EditPaneCollapsedChanged", EventCallback.Factory.Create<bool>(this, v => formCollapsed = v));
      builder.AddComponentParameter(16, "GridPaneCollapsed", gridCollapsed);
      builder.AddComponentParameter(17, "GridPaneCollapsedChanged", EventCallback.Factory.Create<bool>(this, v => gridCollapsed = v));
      builder.AddAttribute(18, "FormContent", (RenderFragment)BuildForm);
      builder.AddAttribute(82, "FormActions", (RenderFragment)BuildFormActions);
      builder.AddAttribute(92, "GridContent", (RenderFragment)BuildGrid);
      builder.CloseComponent();
   }

   /// <summary>The report options and, if the last build failed, why.</summary>
   private void BuildForm(RenderTreeBuilder form)
   {
      form.OpenComponent<DxFormLayout>(19);
      form.AddComponentParameter(20, "CssClass", "w-100 floating-form");
      form.AddComponentParameter(21, "CaptionPosition", CaptionPosition.Vertical);
      form.AddAttribute(22, "ChildContent", (RenderFragment)(layout =>
      {
         layout.OpenComponent<DxFormLayoutItem>(23);
         layout.AddComponentParameter(24, "Caption", "Report");
         layout.AddComponentParameter(25, "ColSpanMd", 4);
         layout.AddAttribute(26, "ChildContent", (RenderFragment<object>)(_ => item =>
         {
            // Value, ValueChanged and ValueExpression together make a two-way binding on kind;
            // each change re-renders the form, so the date and department items below appear or
            // disappear for the new kind.
            item.OpenComponent<DxComboBox<Choice, DevelopmentReportKind>>(27);
            item.AddComponentParameter(28, "Data", choices);
            item.AddComponentParameter(29, "TextFieldName", "Text");
            item.AddComponentParameter(30, "ValueFieldName", "Value");
            item.AddComponentParameter(31, "InputId", KindElementId);
            item.AddComponentParameter(32, "FilteringMode", DataGridFilteringMode.Contains);
            // With no clear button the picker cannot be emptied, so kind always holds one of the
            // listed values.
            item.AddComponentParameter(33, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Never);
            item.AddComponentParameter(34, "Value", kind);
            item.AddComponentParameter(35, "ValueChanged", EventCallback.Factory.Create<DevelopmentReportKind>(this, v => kind = v));
            item.AddComponentParameter(36, "ValueExpression", (Expression<Func<DevelopmentReportKind>>)(() => kind));
            item.CloseComponent();
         }));
         layout.CloseComponent();

         // Uses(kind) returns a tuple: its first item decides whether the From date is shown and
         // checked in ShowAsync, and its third whether the department box is shown.
         if (DevelopmentReportCatalog.Uses(kind).Item1)
         {
            layout.OpenComponent<DxFormLayoutItem>(37);
            layout.AddComponentParameter(38, "Caption", "From");
            layout.AddComponentParameter(39, "ColSpanMd", 2);
            layout.AddAttribute(40, "ChildContent", (RenderFragment<object>)(_ => item =>
            {
               item.OpenComponent<AppDateEdit<DateTime>>(41);
               item.AddComponentParameter(42, "InputId", "reportFromInput");
               item.AddComponentParameter(43, "Date", from);
               item.AddComponentParameter(44, "DateChanged", EventCallback.Factory.Create<DateTime>(this, v => from = v));
               item.AddComponentParameter(45, "DateExpression", (Expression<Func<DateTime>>)(() => from));
               item.CloseComponent();
            }));
            layout.CloseComponent();
         }

         // The second date is also shown for OutstandingProgressReports, captioned Due By; for
         // every other kind it appears only with From and is captioned To.
         if (DevelopmentReportCatalog.Uses(kind).Item1 || kind == DevelopmentReportKind.OutstandingProgressReports)
         {
            layout.OpenComponent<DxFormLayoutItem>(46);
            layout.AddComponentParameter(47, "Caption", kind == DevelopmentReportKind.OutstandingProgressReports ? "Due By" : "To");
            layout.AddComponentParameter(48, "ColSpanMd", 2);
            layout.AddAttribute(49, "ChildContent", (RenderFragment<object>)(_ => item =>
            {
               item.OpenComponent<AppDateEdit<DateTime>>(50);
               item.AddComponentParameter(51, "InputId", "reportToInput");
               // The current From date is passed even when the From item is hidden.
               item.AddComponentParameter(52, "RelativeTo", (DateTime?)from);
               item.AddComponentParameter(53, "Date", to);
               item.AddComponentParameter(54, "DateChanged", EventCallback.Factory.Create<DateTime>(this, v => to = v));
               item.AddComponentParameter(55, "DateExpression", (Expression<Func<DateTime>>)(() => to));
               item.CloseComponent();
            }));
            layout.CloseComponent();
         }

         if (DevelopmentReportCatalog.Uses(kind).Item3)
         {
            layout.OpenComponent<DxFormLayoutItem>(56);
            layout.AddComponentParameter(57, "Caption", "Department");
            layout.AddComponentParameter(58, "ColSpanMd", 4);
            layout.AddAttribute(59, "ChildContent", (RenderFragment<object>)(_ => item =>
            {
               item.OpenComponent<LookupComboBox<PickItem>>(60);
               // The list loaded in OnInitializedAsync; the cast matches the component's
               // IEnumerable parameter type.
               item.AddComponentParameter(61, "Data", (IEnumerable<PickItem>)departments);
               item.AddComponentParameter(62, "CssClass", "");
               item.AddComponentParameter(63, "InputId", "reportDepartmentInput");
               // The Auto clear button lets the user clear the department, setting departmentId
               // back to null.
               item.AddComponentParameter(64, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Auto);
               item.AddComponentParameter(65, "NullText", "#all departments");
               item.AddComponentParameter(66, "ItemLabel", "department");
               item.AddComponentParameter(67, "NullableValue", departmentId);
               item.AddComponentParameter(68, "NullableValueChanged", EventCallback.Factory.Create<int?>(this, v => departmentId = v));
               item.AddComponentParameter(69, "NullableValueExpression", (Expression<Func<int?>>)(() => departmentId));
               item.CloseComponent();
            }));
            layout.CloseComponent();
         }

         layout.OpenComponent<DxFormLayoutItem>(70);
         layout.AddComponentParameter(71, "ColSpanMd", 12);
         layout.AddAttribute(72, "ChildContent", (RenderFragment<object>)(_ => item =>
         {
            item.OpenElement(73, "p");
            item.AddAttribute(74, "class", "text-muted small mb-0");
            item.AddAttribute(75, "id", "reportBlurb");
            // Evaluated on every render, so the description follows the picker as kind changes.
            item.AddContent(76, DevelopmentReportCatalog.Blurb(kind));
            item.CloseElement();
         }));
         layout.CloseComponent();
      }));
      form.CloseComponent();

      // Shown only after a failed check or build; cleared again when ShowAsync next starts.
      if (problem != null)
      {
         form.OpenElement(77, "div");
         form.AddAttribute(78, "class", "alert alert-danger py-2 mt-2");
         form.AddAttribute(79, "id", "reportProblem");
         form.AddAttribute(80, "role", "alert");
         form.AddContent(81, problem);
         form.CloseElement();
      }
   }

   /// <summary>The Show report button and where printing and exporting are.</summary>
   private void BuildFormActions(RenderTreeBuilder actions)
   {
      actions.OpenComponent<DxButton>(83);
      actions.AddComponentParameter(84, "Text", "Show report");
      actions.AddComponentParameter(85, "CssClass", "save-btn report-show-btn");
      actions.AddComponentParameter(86, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, (Func<Task>)ShowAsync));
      // Disabled while building; ShowAsync also checks busy, since a click can arrive before this
      // re-render.
      actions.AddComponentParameter(87, "Enabled", !busy);
      actions.AddComponentParameter(88, "RenderStyle", ButtonRenderStyle.Primary);
      // The save-btn class is the selector passed to formKeyboard.init in OnAfterRenderAsync,
      // which is how the keyboard wiring finds this button.
      actions.AddAttribute(89, "title", "Build the report (Ctrl+S)");
      actions.CloseComponent();
      actions.AddMarkupContent(91, "<span class=\"text-muted small align-self-center\">Print and the PDF, Excel and Word exports are on the report's own toolbar.</span>");
   }

   /// <summary>The loading panel while building, then the report, or a hint before the first one.</summary>
   private void BuildGrid(RenderTreeBuilder grid)
   {
      // The loading panel takes precedence, so a previous report is hidden while the next one
      // builds.
      if (busy)
      {
         grid.OpenComponent<ReportLoadingPanel>(93);
         grid.AddComponentParameter(94, "Visible", true);
         grid.AddComponentParameter(95, "Text", "Building the report...");
         grid.CloseComponent();
         return;
      }

      if (report != null)
      {
         grid.OpenElement(96, "div");
         grid.AddAttribute(97, "class", "report-viewer-page");
         grid.OpenComponent<DxReportViewer>(98);
         // Cast because the viewer's Report parameter is typed as the IReport interface.
         grid.AddComponentParameter(99, "Report", (IReport)report);
         grid.AddComponentParameter(100, "CssClass", "report-viewer-frame");
         grid.CloseComponent();
         grid.CloseElement();
         return;
      }

      grid.OpenComponent<EmptyState>(101);
      grid.AddComponentParameter(102, "Text", "Choose the report and its options, then Show report.");
      grid.AddComponentParameter(103, "Id", "noReportYet");
      grid.CloseComponent();
   }

   protected override async Task OnInitializedAsync()
   {
      // Skipping the load when the area is disabled leaves departments empty; the page then
      // renders only the not-found content.
      if (!HrEnabled)
      {
         return;
      }

      // The context lives only for this one query and is disposed when the method returns.
      await using HumanResourceDbContext context = await DbFactory.CreateDbContextAsync();
      departments = await DevelopmentPicks.DepartmentsAsync(context);
   }

   /// <summary>"New entry" was pressed: expand the form and put the cursor in its first box.</summary>
   private async Task StartNew()
   {
      formCollapsed = false;
      // Rendering before the JavaScript call puts the expanded form into the page first, so the
      // focus call can find the picker; InvokeAsync runs StateHasChanged on the renderer's
      // context.
      await InvokeAsync(StateHasChanged);
      await JS.InvokeVoidAsync("formKeyboard.focusFirstField", RootId, KindElementId);
   }

   private string NewEntryTitle => "Back to the report options";

   /// <summary>The keyboard wiring on the first render, and the initial focus once.</summary>
   protected override async Task OnAfterRenderAsync(bool firstRender)
   {
      if (firstRender)
      {
         // Keyboard wiring is set up once per page instance, with the root id and the save and
         // reset button selectors.
         await JS.InvokeVoidAsync("formKeyboard.init", RootId, ".save-btn", ".reset-btn");
      }

      // Runs on the first render too, since focusPending starts true; afterwards only StartNew
      // moves the focus.
      if (focusPending)
      {
         focusPending = false;
         await JS.InvokeVoidAsync("formKeyboard.focusFirstField", RootId, KindElementId);
      }
   }

   /// <summary>
   /// Builds the chosen report for the trainees the user may see, with the letterhead, and hands
   /// it to the viewer; a failure is shown above the button instead.
   /// </summary>
   private async Task ShowAsync()
   {
      // Guards against a second build starting while one is still running.
      if (busy)
      {
         return;
      }

      problem = null;

      // Checked only for kinds that use a date range; equal dates pass, and a reversed range stops
      // here before busy is set.
      if (DevelopmentReportCatalog.Uses(kind).Item1 && from > to)
      {
         problem = "The From date is after the To date.";
         return;
      }

      busy = true;
      // Renders the loading panel and the disabled button before the awaited work starts.
      StateHasChanged();

      try
      {
         // With no cascading task, an empty ClaimsPrincipal is used, so the trainee scope and
         // letterhead receive a user with no claims.
         ClaimsPrincipal user = AuthenticationStateTask is null
                                   ? new()
                                   : (await AuthenticationStateTask).User;
         // The ids of the trainees this user may see; the catalog gets them with the filter to
         // limit the report.
         HashSet<int> visible = await Scope.IdsForAsync(user);
         await using HumanResourceDbContext context = await DbFactory.CreateDbContextAsync();
         // The filter is built from the form's current values; the new report replaces the old
         // one, and today's date is passed in as well.
         report = await DevelopmentReportCatalog.BuildAsync(context,
                                                            kind,
                                                            new DevelopmentReportFilter(from,
                                                                                        to,
                                                                                        departmentId),
                                                            visible,
                                                            await DevelopmentLetterhead.GetAsync(Services, user),
                                                            DateTime.Today);
         // Expands the grid pane so a fresh report is visible even if the user had collapsed it.
         gridCollapsed = false;
      }
      catch (Exception ex)
      {
         // Dropping the old report keeps the viewer from showing an earlier result beside the
         // error; GetBaseException gives the innermost exception's message.
         report = null;
         problem = "The report could not be built: " + ex.GetBaseException().Message;
      }
      finally
      {
         // Cleared in finally so the button and grid recover after a failure too; the click
         // callback re-renders once this handler completes, showing the report or the problem.
         busy = false;
      }
   }

   /// <summary>
   /// Applied to the page as [NoPrerenderRenderMode], it sets the page's render mode to
   /// RenderModes.InteractiveNoPrerender.
   /// </summary>
   private sealed class NoPrerenderRenderModeAttribute : RenderModeAttribute
   {
      public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
   }
}
