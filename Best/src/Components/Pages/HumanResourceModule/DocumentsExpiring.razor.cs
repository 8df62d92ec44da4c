/*
 * A routable page that lists two things: employee documents whose valid-until date has passed or
 * falls within 30 days, and temporary ID cards past their return date. The document list can be
 * narrowed by a filter and a search box and exported to CSV. OnInitializedAsync first checks a
 * feature object from the service provider; when it is absent or off, the page renders only a
 * not-found view and loads nothing. Otherwise it decides whether full document numbers may be
 * shown and loads both lists through services looked up on demand. The filter and search are
 * reapplied on every read of Visible, so the count, the grid and the export always use the same
 * rows.
 */
using Best.Controls;
using Best.Core.Components;
using Best.Core.Components.Entry;
using Best.Core.Components.Layout;
using Best.Core.Components.Pages;
using Best.Modules;
using DevExpress.Blazor;
using HumanResource;
using HumanResource.Models;
using HumanResource.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

namespace Best.Components.Pages.HumanResourceModule;

/// <summary>Documents Expiring - employee expiry documents whose validity has passed, or falls within the next 30 days.</summary>
[Authorize(Policy = "PageAccess")]
[Route("/human-resource/documents-expiring")]
[InteractiveNoPrerenderMode]
public class DocumentsExpiring : ComponentBase
{
    /// <summary>
    /// Supplies the local date behind Today, which feeds the status badges, the overdue day counts,
    /// the export status text and the export file name.
    /// </summary>
    [Inject]
    private TimeProvider Clock { get; set; } = default!;

    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    [Inject]
    private IToastNotificationService Toasts { get; set; } = default!;

    /// <summary>
    /// Data services are looked up here only after enabled is true. GetService returns null for an
    /// unregistered type, so a missing registration does not fail the page.
    /// </summary>
    [Inject]
    private IServiceProvider Services { get; set; } = default!;

    /// <summary>
    /// Shared by every instance of the page. The combo box shows Text and binds Value; the first
    /// entry matches the default value of the filter field.
    /// </summary>
    private static readonly IReadOnlyList<FilterOption> FilterOptions =
    [
        new(ExpiryFilter.Both, "Expired and expiring within 30 days"),
        new(ExpiryFilter.ExpiredOnly, "Expired only"),
        new(ExpiryFilter.ExpiringOnly, "Expiring within 30 days only"),
    ];

    // enabled gates the page. Bookmarking the route while the module is off must be a confident
    // "this does not exist", not an empty queue - and not a stack trace: the data service it
    // needs is deliberately not registered when the module is off.
    private bool enabled;
    /// <summary>
    /// Starts true so the first render, which happens while loading is still awaited, shows a
    /// skeleton rather than the empty-list message. A later refresh through OnRefresh does not set
    /// this flag again.
    /// </summary>
    private bool loading = true;
    /// <summary>
    /// Stays false when no authentication state cascades or the check says no, so numbers are
    /// masked unless permission is confirmed.
    /// </summary>
    private bool canSeeFull;
    /// <summary>
    /// Defaults to ExpiryFilter.Both, the enum's first member.
    /// </summary>
    private ExpiryFilter filter;
    /// <summary>
    /// Null until the user types. Visible treats null or whitespace as no search.
    /// </summary>
    private string search;
    /// <summary>
    /// Both lists start empty so a render before LoadAsync finishes has something to enumerate.
    /// </summary>
    private List<ExpiringDocument> rows = [];
    private List<IdCard> overdueCards = [];

    /// <summary>
    /// May be null when no authentication provider cascades a value; the permission check is then
    /// skipped.
    /// </summary>
    [CascadingParameter]
    private Task<AuthenticationState> AuthenticationStateTask { get; set; }

    /// <summary>
    /// The time of day is dropped, so date differences count whole days.
    /// </summary>
    private DateTime Today => Clock.GetLocalNow().Date;

    /// <summary>The rows after the filter and the search are applied.</summary>
    private List<ExpiringDocument> Visible => rows
        .Where(r => filter == ExpiryFilter.Both
            || (filter == ExpiryFilter.ExpiredOnly && r.State == DocumentExpiryState.Expired)
            || (filter == ExpiryFilter.ExpiringOnly && r.State == DocumentExpiryState.ExpiringSoon))
        .Where(r => string.IsNullOrWhiteSpace(search)
            || r.EmployeeName.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase)
            || r.EmployeeSerial.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase)
            || r.Document.TypeLabel.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase)
            || (NumberOf(r) ?? string.Empty).Contains(search.Trim(), StringComparison.OrdinalIgnoreCase)
            || (r.Document.Remarks ?? string.Empty).Contains(search.Trim(), StringComparison.OrdinalIgnoreCase))
        .ToList();

    /// <summary>
    /// The render tree is written by hand. Each sequence number is a fixed literal, unique within
    /// its builder, so that diffing can match frames; any added frame needs a fresh number. Visible
    /// is re-evaluated each time it is read here.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // When disabled, the not-found content is the only output, and OnInitializedAsync has
        // already returned without loading any data.
        if (!enabled)
        {
            builder.OpenComponent<NotFoundContent>(0);
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<PageTitle>(1);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(title => title.AddContent(0, "Documents Expiring")));
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(3);
        builder.AddComponentParameter(4, "Title", "Documents Expiring");
        builder.CloseComponent();

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "p-3");
        builder.AddAttribute(7, "id", "documentsExpiring");

        builder.OpenElement(8, "p");
        builder.AddAttribute(9, "class", "text-muted small mb-2");
        builder.AddContent(10, "The current documents of employees still with the company whose valid-until date has passed or falls within the next ");
        // This 30 is a separate literal from the 30 passed to ExpiringAsync and from the filter
        // labels; they must be changed together.
        builder.AddContent(11, 30);
        builder.AddContent(12, " days. A replaced document is never listed. Aadhaar and PAN numbers are masked unless your role may open Document Numbers.");
        builder.CloseElement();

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "d-flex align-items-end gap-2 flex-wrap mb-2");

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "style", "min-width: 330px;");
        builder.AddMarkupContent(17, "<label class=\"form-label mb-1 small\" for=\"expiringFilterInput\">Show</label>");
        // Picking an option calls OnFilterChangedAsync through an EventCallback, which re-renders
        // the page so Visible is filtered again.
        builder.OpenComponent<DxComboBox<FilterOption, ExpiryFilter>>(18);
        builder.AddComponentParameter(19, "Data", FilterOptions);
        builder.AddComponentParameter(20, "TextFieldName", "Text");
        builder.AddComponentParameter(21, "ValueFieldName", "Value");
        builder.AddComponentParameter(22, "Value", filter);
        builder.AddComponentParameter(23, "ValueChanged", EventCallback.Factory.Create<ExpiryFilter>(this, OnFilterChangedAsync));
        builder.AddComponentParameter(24, "InputId", "expiringFilterInput");
        builder.AddComponentParameter(25, "ValidationEnabled", (bool?)false);
        // With no clear button, the selection always stays one of the three options.
        builder.AddComponentParameter(26, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Never);
        builder.AddComponentParameter(27, "FilteringMode", DataGridFilteringMode.Contains);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "style", "min-width: 260px;");
        builder.AddMarkupContent(30, "<label class=\"form-label mb-1 small\" for=\"expiringSearchInput\">Search</label>");
        builder.OpenComponent<DxTextBox>(31);
        builder.AddComponentParameter(32, "Text", search);
        builder.AddComponentParameter(33, "TextChanged", EventCallback.Factory.Create<string>(this, OnSearchChanged));
        builder.AddComponentParameter(34, "InputId", "expiringSearchInput");
        // OnInput pushes each keystroke to OnSearchChanged, so the rows and the count update while
        // the user types.
        builder.AddComponentParameter(35, "BindValueMode", BindValueMode.OnInput);
        builder.AddComponentParameter(36, "NullText", "#employee, document, number");
        builder.AddComponentParameter(37, "ValidationEnabled", (bool?)false);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenComponent<DxButton>(38);
        builder.AddComponentParameter(39, "Text", "Export to CSV");
        builder.AddComponentParameter(40, "CssClass", "expiring-export-btn");
        builder.AddComponentParameter(41, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, ExportAsync));
        // The button is enabled only when the filtered list has at least one row.
        builder.AddComponentParameter(42, "Enabled", Visible.Count > 0);
        builder.AddComponentParameter(43, "RenderStyle", ButtonRenderStyle.Secondary);
        builder.CloseComponent();

        builder.OpenElement(44, "span");
        builder.AddAttribute(45, "class", "small text-muted ms-auto");
        builder.AddAttribute(46, "id", "expiringCount");
        // Pluralised by hand: a count of 1 gives "1 document", while 0 or 3 give "0 documents" or
        // "3 documents". A null content adds nothing.
        builder.AddContent(47, Visible.Count);
        builder.AddContent(48, " document");
        builder.AddContent(49, Visible.Count == 1 ? null : "s");
        builder.CloseElement();

        builder.CloseElement();

        // Checked before the empty case, so an unfinished load is never reported as nothing to
        // renew.
        if (loading)
        {
            builder.OpenComponent<Skeleton>(50);
            builder.AddComponentParameter(51, "Kind", Skeleton.SkeletonKind.Table);
            builder.AddComponentParameter(52, "Count", 1);
            builder.CloseComponent();
        }
        else if (Visible.Count == 0)
        {
            builder.AddMarkupContent(53, "<div class=\"alert alert-success py-2\" id=\"noExpiringDocuments\" role=\"status\">Nothing to renew - no document is expired or about to expire.</div>");
        }
        else
        {
            builder.OpenComponent<StandardGrid<ExpiringDocument>>(54);
            // The grid receives rows that are already filtered. Its own search text is built below
            // from the same fields, using the masked number, so a grid search matches what is
            // displayed.
            builder.AddComponentParameter(55, "Items", (IReadOnlyList<ExpiringDocument>)Visible);
            // Refresh reloads both lists through LoadAsync. The EventCallback re-renders
            // afterwards, and the grid stays visible meanwhile because loading is not reset.
            builder.AddComponentParameter(56, "OnRefresh", EventCallback.Factory.Create(this, LoadAsync));
            builder.AddComponentParameter(57, "CssClass", "hr-expiring-grid");
            builder.AddComponentParameter(58, "FocusedRowEnabled", false);
            builder.AddComponentParameter(59, "SearchText", new Func<ExpiringDocument, string>(r =>
                $"{r.EmployeeSerial} {r.EmployeeName} {r.Document.TypeLabel} {NumberOf(r)} {r.Document.ValidUntil?.ToString("d")} {r.Document.Remarks}"));
            builder.AddAttribute(60, "Columns", (RenderFragment)RenderDocumentColumns);
            builder.CloseComponent();
        }

        // The card section ignores both the filter and the search box and is always rendered below
        // the document list.
        builder.AddMarkupContent(61, "<h6 class=\"mt-4 mb-1\">Temporary ID cards past their return date</h6>");

        if (overdueCards.Count == 0)
        {
            builder.OpenComponent<EmptyState>(62);
            builder.AddComponentParameter(63, "Id", "noOverdueCards");
            builder.AddComponentParameter(64, "Text", "No temporary card is overdue.");
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<StandardGrid<IdCard>>(65);
            builder.AddComponentParameter(66, "Items", (IReadOnlyList<IdCard>)overdueCards);
            builder.AddComponentParameter(67, "OnRefresh", EventCallback.Factory.Create(this, LoadAsync));
            builder.AddComponentParameter(68, "CssClass", "hr-overdue-cards-grid");
            builder.AddComponentParameter(69, "FocusedRowEnabled", false);
            builder.AddComponentParameter(70, "SearchText", new Func<IdCard, string>(c =>
                $"{c.Employee?.SerialNumber} {c.Employee?.Name} {c.CardNumber} {c.IssueDate:d} {c.TemporaryExpiryDate:d}"));
            builder.AddAttribute(71, "Columns", (RenderFragment)RenderCardColumns);
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Columns use cell templates rather than field names because their values come from the nested
    /// Document or are computed, as with NumberOf and the badge.
    /// </summary>
    private void RenderDocumentColumns(RenderTreeBuilder columns)
    {
        columns.OpenComponent<DxGridDataColumn>(0);
        columns.AddComponentParameter(1, "Caption", "Code");
        columns.AddComponentParameter(2, "Width", "100px");
        columns.AddAttribute(3, "CellDisplayTemplate", CellOf<ExpiringDocument>((cell, row) => cell.AddContent(0, row.EmployeeSerial)));
        columns.CloseComponent();

        columns.OpenComponent<DxGridDataColumn>(4);
        columns.AddComponentParameter(5, "Caption", "Employee");
        columns.AddComponentParameter(6, "MinWidth", 170);
        columns.AddAttribute(7, "CellDisplayTemplate", CellOf<ExpiringDocument>((cell, row) =>
        {
            cell.OpenElement(0, "a");
            // The serial is escaped for the query string; for example, "A 12" becomes "A%2012".
            cell.AddAttribute(1, "href", "/human-resource/employees?open=" + Uri.EscapeDataString(row.EmployeeSerial));
            cell.AddAttribute(2, "title", "Open the employee");
            cell.AddContent(3, row.EmployeeName);
            cell.CloseElement();
        }));
        columns.CloseComponent();

        columns.OpenComponent<DxGridDataColumn>(8);
        columns.AddComponentParameter(9, "Caption", "Document");
        columns.AddComponentParameter(10, "MinWidth", 170);
        columns.AddAttribute(11, "CellDisplayTemplate", CellOf<ExpiringDocument>((cell, row) => cell.AddContent(0, row.Document.TypeLabel)));
        columns.CloseComponent();

        columns.OpenComponent<DxGridDataColumn>(12);
        columns.AddComponentParameter(13, "Caption", "Number");
        columns.AddComponentParameter(14, "Width", "160px");
        // Shows the result of NumberOf, which is masked unless canSeeFull is true.
        columns.AddAttribute(15, "CellDisplayTemplate", CellOf<ExpiringDocument>((cell, row) => cell.AddContent(0, NumberOf(row))));
        columns.CloseComponent();

        columns.OpenComponent<DxGridDataColumn>(16);
        columns.AddComponentParameter(17, "Caption", "Valid until");
        columns.AddComponentParameter(18, "Width", "110px");
        columns.AddComponentParameter(19, "DisplayFormat", "d");
        // The template formats the date itself with the current culture's short date, and a null
        // ValidUntil renders an empty cell.
        columns.AddAttribute(20, "CellDisplayTemplate", CellOf<ExpiringDocument>((cell, row) => cell.AddContent(0, row.Document.ValidUntil?.ToString("d"))));
        columns.CloseComponent();

        columns.OpenComponent<DxGridDataColumn>(21);
        columns.AddComponentParameter(22, "Caption", "Status");
        columns.AddComponentParameter(23, "Width", "180px");
        columns.AddAttribute(24, "CellDisplayTemplate", CellOf<ExpiringDocument>((cell, row) =>
        {
            cell.OpenComponent<ExpiryBadge>(0);
            cell.AddComponentParameter(1, "ValidUntil", row.Document.ValidUntil);
            // The badge gets the page's Today, so its status agrees with the export's status text.
            cell.AddComponentParameter(2, "Today", Today);
            cell.CloseComponent();
        }));
        columns.CloseComponent();

        columns.OpenComponent<DxGridDataColumn>(25);
        columns.AddComponentParameter(26, "Caption", "Remarks");
        columns.AddComponentParameter(27, "MinWidth", 150);
        columns.AddAttribute(28, "CellDisplayTemplate", CellOf<ExpiringDocument>((cell, row) => cell.AddContent(0, row.Document.Remarks)));
        columns.CloseComponent();

        columns.OpenComponent<DxGridDataColumn>(29);
        columns.AddComponentParameter(30, "Caption", "Scan");
        columns.AddComponentParameter(31, "Width", "120px");
        columns.AddAttribute(32, "CellDisplayTemplate", CellOf<ExpiringDocument>((cell, row) =>
        {
            // The link appears only when a file is stored. It opens in a new tab, and
            // rel="noopener" denies that tab access to window.opener.
            if (row.Document.HasFile)
            {
                cell.OpenElement(0, "a");
                cell.AddAttribute(1, "href", "/human-resource/employees/documents/" + row.Document.Id + "/file");
                cell.AddAttribute(2, "target", "_blank");
                cell.AddAttribute(3, "rel", "noopener");
                cell.AddContent(4, "View");
                cell.CloseElement();
            }
        }));
        columns.CloseComponent();
    }

    /// <summary>
    /// Card number and dates bind by field name. Employee values go through templates because
    /// Employee may be null, and the ?. then leaves the cell empty.
    /// </summary>
    private void RenderCardColumns(RenderTreeBuilder columns)
    {
        columns.OpenComponent<DxGridDataColumn>(0);
        columns.AddComponentParameter(1, "Caption", "Code");
        columns.AddComponentParameter(2, "Width", "100px");
        columns.AddAttribute(3, "CellDisplayTemplate", CellOf<IdCard>((cell, card) => cell.AddContent(0, card.Employee?.SerialNumber)));
        columns.CloseComponent();

        columns.OpenComponent<DxGridDataColumn>(4);
        columns.AddComponentParameter(5, "Caption", "Employee");
        columns.AddComponentParameter(6, "MinWidth", 170);
        columns.AddAttribute(7, "CellDisplayTemplate", CellOf<IdCard>((cell, card) => cell.AddContent(0, card.Employee?.Name)));
        columns.CloseComponent();

        columns.OpenComponent<DxGridDataColumn>(8);
        columns.AddComponentParameter(9, "FieldName", "CardNumber");
        columns.AddComponentParameter(10, "Caption", "Temporary card");
        columns.AddComponentParameter(11, "Width", "150px");
        columns.CloseComponent();

        columns.OpenComponent<DateColumn>(12);
        columns.AddComponentParameter(13, "FieldName", "IssueDate");
        columns.AddComponentParameter(14, "Caption", "Issued");
        columns.CloseComponent();

        columns.OpenComponent<DateColumn>(15);
        columns.AddComponentParameter(16, "FieldName", "TemporaryExpiryDate");
        columns.AddComponentParameter(17, "Caption", "Return by");
        columns.AddComponentParameter(18, "Width", "110px");
        columns.CloseComponent();

        columns.OpenComponent<DxGridDataColumn>(19);
        columns.AddComponentParameter(20, "Caption", "Status");
        columns.AddComponentParameter(21, "Width", "170px");
        columns.AddAttribute(22, "CellDisplayTemplate", CellOf<IdCard>((cell, card) =>
        {
            cell.OpenComponent<StatusBadge>(0);
            // Every listed card gets the danger tone and the overdue data-state. The text from
            // OverdueText carries the lateness in words.
            cell.AddComponentParameter(1, "Tone", BadgeTone.Danger);
            cell.AddComponentParameter(2, "data-state", "overdue");
            cell.AddAttribute(3, "ChildContent", (RenderFragment)(badge => badge.AddContent(0, OverdueText(card))));
            cell.CloseComponent();
        }));
        columns.CloseComponent();
    }

    /// <summary>
    /// Adapts a typed (builder, row) render action to the grid's cell template by casting DataItem
    /// to T. A T that does not match the grid's item type throws InvalidCastException at render
    /// time.
    /// </summary>
    private static RenderFragment<GridDataColumnCellDisplayTemplateContext> CellOf<T>(Action<RenderTreeBuilder, T> render)
        => context => cell => render(cell, (T)context.DataItem);

    protected override async Task OnInitializedAsync()
    {
        // A null service and a false Enabled both fail the property pattern, so either one
        // disables the page.
        enabled = Services.GetService<HumanResource.HumanResourceFeature>() is { Enabled: true };
        if (!enabled)
        {
            return;
        }

        if (AuthenticationStateTask is not null)
        {
            // Resolved only past the enabled check.
            var authorization = Services.GetRequiredService<HrAccess>();
            canSeeFull = await authorization.CanSeeFullNumbersAsync((await AuthenticationStateTask).User);
        }

        // Loading comes before clearing the flag. Blazor renders once at the first await, with the
        // skeleton, and again when this method completes.
        await LoadAsync();
        loading = false;
    }

    private async Task LoadAsync()
    {
        // The document service is called with a 30-day window. Each call replaces the whole list,
        // and the two loads run one after the other.
        rows = await Services.GetRequiredService<EmployeeDocumentService>().ExpiringAsync(30);
        overdueCards = await Services.GetRequiredService<IdCardService>().OverdueTemporaryCardsAsync();
    }

    /// <summary>
    /// Only stores the value; the EventCallback that invoked it triggers the re-render.
    /// </summary>
    private Task OnFilterChangedAsync(ExpiryFilter value)
    {
        filter = value;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Stored untrimmed; Visible trims at comparison time.
    /// </summary>
    private void OnSearchChanged(string text) => search = text;

    /// <summary>
    /// Display, grid search and export all go through this method, so the canSeeFull flag governs
    /// masking everywhere on the page.
    /// </summary>
    private string NumberOf(ExpiringDocument row)
        => DocumentRules.DisplayNumber(row.Document.DocumentType, row.Document.DocumentNumber, canSeeFull);

    /// <summary>How late a temporary card is — worded as text, never a colour alone.</summary>
    private string OverdueText(IdCard card)
    {
        // The null-forgiving operator assumes every overdue card has a return date. Both sides are
        // cut to dates, so if the return-by date was three days before Today, the text reads
        // "Overdue by 3 days", and one day gives the singular form.
        var days = (Today - card.TemporaryExpiryDate!.Value.Date).Days;
        return days == 1 ? "Overdue by 1 day" : $"Overdue by {days} days";
    }

    /// <summary>
    /// Downloads the visible rows as a CSV. The numbers are written as shown: a masked number stays
    /// masked, and a user who cannot see full numbers never exports them by exporting the queue.
    /// </summary>
    private async Task ExportAsync()
    {
        // Holds the entire CSV in memory before it is sent to the browser.
        var stream = new MemoryStream();
        // UTF8Encoding(true) writes a byte-order mark first. The lines end in CRLF. leaveOpen
        // keeps the stream usable after disposal of the writer flushes it, which must happen
        // before the stream is rewound below.
        await using (var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(true), leaveOpen: true)
        {
            NewLine = "\r\n",
        })
        {
            // Seven header columns, in the same order as the seven Cell calls below.
            await writer.WriteLineAsync("Employee Code,Employee,Document,Number,Valid until,Status,Remarks");
            // Only the filtered rows are exported, with numbers already masked by NumberOf.
            foreach (var row in Visible)
            {
                // Status comes as text from DocumentRules for the same Today the badges use.
                var state = DocumentRules.ExpiryText(row.Document.ValidUntil, Today);
                await writer.WriteLineAsync(string.Join(",",
                    Cell(row.EmployeeSerial),
                    Cell(row.EmployeeName),
                    Cell(row.Document.TypeLabel),
                    Cell(NumberOf(row)),
                    Cell(row.Document.ValidUntil?.ToString("d")),
                    Cell(state),
                    Cell(row.Document.Remarks)));
            }
        }

        // Rewound so the stream reference reads from the first byte.
        stream.Position = 0;
        // The date is formatted as yyyyMMdd, eight digits with no separators.
        var fileName = $"documents_expiring_{Today:yyyyMMdd}.csv";

        // leaveOpen means that disposing the reference at the end of the method does not close the
        // memory stream.
        using var reference = new DotNetStreamReference(stream, leaveOpen: true);
        await JS.InvokeVoidAsync("vkDownload.save", fileName, reference);
        // The count is Visible recomputed at this point, and it matches the rows written unless
        // state changed during the awaits.
        Toasts.ShowToast(new ToastOptions
        {
            Text = $"Exported {Visible.Count} document(s) to {fileName}.",
            RenderStyle = ToastRenderStyle.Success,
            ShowCloseButton = true,
        });
    }

    /// <summary>
    /// A null becomes an empty field. The formula prefix is added before the quoting test, so
    /// "=1,2" is written as "'=1,2" wrapped in double quotes.
    /// </summary>
    private static string Cell(string text)
    {
        text ??= string.Empty;

        // csvsec: text Excel or LibreOffice may read as a formula gets a leading single quote.
        if (text.Length > 0 && text[0] is '=' or '+' or '-' or '@')
        {
            text = "'" + text;
        }
        // Quoting is applied only when needed, and inner quotes are doubled. For example, a,b
        // becomes "a,b", and say "hi" becomes "say ""hi""".
        return text.IndexOfAny([',', '"', '\r', '\n']) < 0 ? text : $"\"{text.Replace("\"", "\"\"")}\"";
    }

    /// <summary>
    /// The property names must stay Value and Text, because the combo box reads them by the names
    /// given in TextFieldName and ValueFieldName.
    /// </summary>
    private sealed record FilterOption(ExpiryFilter Value, string Text);

    /// <summary>
    /// Both is first, so the default value of the filter field is Both, matching the first combo
    /// box option.
    /// </summary>
    private enum ExpiryFilter
    {
        Both,
        ExpiredOnly,
        ExpiringOnly,
    }

    /// <summary>
    /// Gives the page its render mode through RenderModeAttribute, using the value from
    /// RenderModes.InteractiveNoPrerender.
    /// </summary>
    private sealed class InteractiveNoPrerenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
    }
}
