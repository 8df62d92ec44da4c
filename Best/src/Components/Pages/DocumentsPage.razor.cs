using Best.Core.Components.Layout;
using DevExpress.Blazor;
using DevExpress.Blazor.Office;
using DevExpress.Blazor.RichEdit;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using System.Security.Claims;

namespace Best.Components.Pages;

/// <summary>
/// Reads the system's documents — the Word files that ship in the application's
/// <c>Documents</c> folder — in a read-only viewer in the browser.
/// </summary>
/// <remarks>
/// Each document opens beside an outline of its headings. The technical and developer
/// papers stay behind the Super Admin role.
/// </remarks>
/// <seealso cref="DocumentOutline"/>
[Authorize]
[Route("/documents")]
[DocumentsPage.InteractiveServer]
public class DocumentsPage : ComponentBase
{
    /// <summary>
    /// The system's documents — the set every edition carries, in the order a reader is
    /// handed them.
    /// </summary>
    public static readonly IReadOnlyList<DocumentEntry> All =
    [
        new("user-manual", "Best-User-Manual.docx", "User Manual", "How to use the system, screen by screen.", false),
        new("support-guide", "Best-Technical-Support-Guide.docx", "Technical Support Guide", "Finding and fixing problems.", true),
        new("technical", "Best-Technical-Document.docx", "Technical Document", "Architecture, installation, hosting and settings.", true),
        new("reports", "Best-Reports-Developer-Guide.docx", "Printed Reports Guide", "How the documents and reports are built.", true),
        new("controls", "Best-Controls-Developer-Guide.docx", "Controls and Core Guide", "The building blocks for developers.", true),
    ];

    /// <summary>
    /// The folder the documents are read from — by default the <c>Documents</c> folder
    /// beside the built application.
    /// </summary>
    public static string Folder { get; set; } = Path.Combine(AppContext.BaseDirectory, "Documents");

    /// <summary>The documents this visitor may open — the technical papers only to the Super Admin.</summary>
    private List<DocumentEntry> available = new();

    /// <summary>
    /// The document whose button shows as selected and whose viewer is keyed; stays on the last
    /// opened one when a refused document sets the problem instead.
    /// </summary>
    private DocumentEntry? current;
    /// <summary>
    /// The bytes handed to the viewer; null while nothing is open or the last open failed, and then
    /// the reader area is not drawn.
    /// </summary>
    private byte[]? content;
    /// <summary>
    /// When set, this message replaces the reader entirely, even if content is still held from an
    /// earlier document.
    /// </summary>
    private string? problem;
    private bool superAdmin;
    private DxRichEdit? richEdit;

    /// <summary>
    /// Headings read from the file's bytes; trimmed once the viewer has loaded to those found in
    /// its text.
    /// </summary>
    private List<DocumentOutline.Item> outline = new();
    private DocumentOutline.Item? selectedHeading;

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<PageTitle>(0);
        __builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Documents")));
        __builder.CloseComponent();

        __builder.OpenComponent<PageHeader>(4);
        __builder.AddComponentParameter(5, "Title", "Documents");
        __builder.CloseComponent();

        __builder.OpenElement(7, "div");
        __builder.AddAttribute(8, "class", "p-3");
        __builder.AddAttribute(9, "id", "documentsPage");
        if (available.Count == 0)
        {
            __builder.AddMarkupContent(10, "<div class=\"alert alert-info py-2\" id=\"noDocuments\" role=\"status\">No documents are installed with this copy.</div>");
        }
        else
        {
            __builder.OpenElement(11, "div");
            __builder.AddAttribute(12, "class", "d-flex flex-wrap gap-2 mb-3");
            __builder.AddAttribute(13, "id", "documentList");
            foreach (DocumentEntry document in available)
            {
                __builder.OpenComponent<DxButton>(14);
                __builder.AddComponentParameter(15, "Text", document.Title);
                __builder.AddComponentParameter(16, "CssClass", "document-btn document-" + document.Key);
                __builder.AddComponentParameter(17, "Click",
                    EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(() => OpenAsync(document))));
                __builder.AddComponentParameter(18, "RenderStyle",
                    current == document ? ButtonRenderStyle.Primary : ButtonRenderStyle.Secondary);
                __builder.AddComponentParameter(19, "RenderStyleMode",
                    current == document ? ButtonRenderStyleMode.Contained : ButtonRenderStyleMode.Outline);
                __builder.AddComponentParameter(20, "title", document.Description);
                __builder.CloseComponent();
            }
            __builder.CloseElement();

            if (problem is not null)
            {
                __builder.OpenElement(21, "div");
                __builder.AddAttribute(22, "class", "alert alert-warning py-2");
                __builder.AddAttribute(23, "id", "documentProblem");
                __builder.AddAttribute(24, "role", "alert");
                __builder.AddContent(25, problem);
                __builder.CloseElement();
            }
            else if (content is not null)
            {
                __builder.OpenElement(26, "div");
                __builder.AddAttribute(27, "class", "d-flex gap-3 documents-reader");
                if (outline.Count > 0)
                {
                    __builder.OpenComponent<DxListBox<DocumentOutline.Item, DocumentOutline.Item>>(28);
                    __builder.AddComponentParameter(29, "Data", outline);
                    __builder.AddComponentParameter(30, "TextFieldName", "Text");
                    __builder.AddComponentParameter(31, "Value", selectedHeading);
                    __builder.AddComponentParameter(32, "ValueChanged",
                        EventCallback.Factory.Create<DocumentOutline.Item>(this, GoToAsync));
                    __builder.AddComponentParameter(33, "CssClass", "documents-outline");
                    __builder.AddComponentParameter(34, "SelectionMode", ListBoxSelectionMode.Single);
                    __builder.AddComponentParameter(35, "ShowCheckboxes", false);
                    __builder.AddComponentParameter(36, "ItemDisplayTemplate",
                        (RenderFragment<ListBoxItemDisplayTemplateContext<DocumentOutline.Item>>)(context => item =>
                        {
                            item.OpenElement(37, "span");
                            item.AddAttribute(38, "class", context.DataItem.Level == 1 ? "fw-semibold" : "ps-3 small");
                            item.AddContent(39, context.DataItem.Text);
                            item.CloseElement();
                        }));
                    __builder.CloseComponent();
                }

                __builder.OpenComponent<DxRichEdit>(40);
                __builder.AddComponentParameter(41, "DocumentContent", content);
                __builder.AddComponentParameter(42, "DocumentFormat", global::DevExpress.Blazor.Office.DocumentFormat.OpenXml);
                __builder.AddComponentParameter(43, "ReadOnly", true);
                __builder.AddComponentParameter(44, "ViewType", ViewType.PrintLayout);
                __builder.AddComponentParameter(45, "BarMode", BarMode.None);
                __builder.AddComponentParameter(46, "CssClass", "documents-viewer");
                __builder.AddComponentParameter(47, "DocumentLoaded",
                    EventCallback.Factory.Create<Document>(this, OnDocumentLoaded));
                // Keying on the document makes a new viewer instance for each document, so
                // DocumentLoaded fires again and the old editor state is not reused.
                __builder.SetKey(current);
                // The captured editor is what the load handler and heading navigation read the
                // document through; it is null until first render.
                __builder.AddComponentReferenceCapture(48, value => richEdit = (DxRichEdit)value);
                __builder.CloseComponent();
                __builder.CloseElement();
            }
        }
        __builder.CloseElement();

        __builder.AddMarkupContent(50, "<style>\r\n    .documents-viewer { flex: 1 1 auto; min-width: 0; height: calc(100vh - 210px); min-height: 420px; }\r\n    .documents-outline { flex: 0 0 280px; height: calc(100vh - 210px); min-height: 420px; }\r\n    @media (max-width: 767.98px) { .documents-reader { flex-direction: column; } .documents-outline { flex-basis: auto; height: 220px; min-height: 0; } }\r\n</style>");
    }

    /// <summary>
    /// The document's headings, found once it has loaded — the moment the text is
    /// there to be read — and kept only as far as each resolved where it is in the
    /// text. A heading the text does not contain is left out: the list reads from
    /// the document, and a wrong line number there is worse than none.
    /// </summary>
    private async Task OnDocumentLoaded()
    {
        // An empty outline has nothing to locate, so the text is not fetched from the browser at
        // all.
        if (richEdit is null || outline.Count == 0)
        {
            return;
        }

        try
        {
            Document document = richEdit.DocumentAPI;
            Interval whole = await document.GetIntervalAsync();
            string text = (await document.GetTextSpanAsync(whole)).Text;
            // Locate sets each item's Position from the plain text; items it cannot place keep a
            // negative Position and are dropped below.
            DocumentOutline.Locate(outline, text);
            outline = outline.Where(i => i.Position >= 0).ToList();
        }
        catch (Exception)
        {
            // Any failure reading the text clears the outline, so no heading is offered with a
            // position that was never resolved.
            outline = new();
        }

        // The handler runs from the viewer's event, so the list box must be told to redraw with
        // the trimmed outline.
        StateHasChanged();
    }

    private async Task GoToAsync(DocumentOutline.Item item)
    {
        selectedHeading = item;
        // The selection is recorded even when it cannot be navigated, so the list box still shows
        // the choice.
        if (richEdit is null || item.Position < 0)
        {
            return;
        }

        // The selection is placed first, then the view is scrolled to the same position.
        richEdit.Selection = new Selection(richEdit.DocumentAPI, item.Position);
        await richEdit.ScrollToPositionAsync(item.Position, richEdit.DocumentAPI);
    }

    [Inject] private IConfiguration Configuration { get; set; } = default!;

    [Inject] private AuthenticationStateProvider Authentication { get; set; } = default!;

    protected override async Task OnInitializedAsync()
    {
        ClaimsPrincipal user = (await Authentication.GetAuthenticationStateAsync()).User;
        // Read once at start; a role change during the circuit is not picked up until the page is
        // loaded again.
        superAdmin = user.IsInRole("SuperAdmin");
        available = AvailableFor(
            superAdmin,
            Modules.BestEdition.IsContractingOnly(Configuration));
        if (available.Count > 0)
        {
            // The first available document opens straight away, so the reader is never empty when
            // anything is installed.
            await OpenAsync(available[0]);
        }
    }

    /// <summary>
    /// Which of the system's documents a visitor may open, and only those the folder
    /// actually carries: the technical papers only to the Super Admin, in the reading
    /// order the list was built in.
    /// </summary>
    /// <remarks>
    /// A folder that misses a named file has that file left out rather than failing the
    /// page. Public so its rule is asked for directly, without standing up the page.
    /// </remarks>
    public static List<DocumentEntry> AvailableFor(bool superAdmin, bool contractingOnly = false) =>
        ForModules(contractingOnly)
            .Where(d => (superAdmin || !d.SuperAdminOnly)
                && File.Exists(Path.Combine(Folder, d.File)))
            .ToList();

    /// <summary>
    /// The documents as this installed combination of modules has them: where the edition
    /// names another file for a document and that file is in the folder, the document is
    /// swapped for it, keeping the same title and place in the order.
    /// </summary>
    public static List<DocumentEntry> ForModules(bool contractingOnly, string? folder = null) =>
        All.Select(d =>
        {
            string file = Modules.BestEdition.DocumentFile(contractingOnly, d.File);
            // The edition's file is only swapped in when it exists; otherwise the standard file is
            // kept and the later existence check decides.
            return file != d.File && File.Exists(Path.Combine(folder ?? Folder, file))
                ? d with { File = file }
                : d;
        }).ToList();

    /// <summary>Opens a document for reading, refusing the technical papers to anyone but the Super Admin.</summary>
    private async Task OpenAsync(DocumentEntry document)
    {
        // A second check beside the filtered list, so a call with a Super Admin paper still
        // refuses a visitor without the role.
        if (document.SuperAdminOnly && !superAdmin)
        {
            problem = "This document is for the Super Admin only.";
            content = null;
            return;
        }

        current = document;
        problem = null;
        // A new document's headings are different, so the old selection is cleared before loading.
        selectedHeading = null;

        try
        {
            content = await File.ReadAllBytesAsync(Path.Combine(Folder, document.File));
            // The outline is read from the raw bytes here; positions are resolved only once the
            // viewer reports the document loaded.
            outline = DocumentOutline.Read(content);
        }
        catch (IOException ex)
        {
            content = null;
            problem = $"\"{document.Title}\" could not be opened: {ex.Message}";
        }
    }

    /// <summary>
    /// One document in the system's set, as the page records it: the entry the rule for
    /// which documents a visitor may open works on.
    /// </summary>
    public sealed record DocumentEntry(string Key, string File, string Title, string Description, bool SuperAdminOnly);

    /// <summary>Renders the page interactively on the server.</summary>
    private sealed class InteractiveServerAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
