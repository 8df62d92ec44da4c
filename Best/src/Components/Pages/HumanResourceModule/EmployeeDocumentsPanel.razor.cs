/*
 * Shows one employee's documents in a grid and drives a single form that either corrects an
 * existing row (when editingId is set) or adds a new document with an optional uploaded file. The
 * list is loaded once for each EmployeeId. A row click copies that row into the form fields.
 * SaveAsync sends the form to EmployeeDocumentService, then resets the form, reloads the list and
 * raises OnChanged. For masked document types, users without full-number access see a masked
 * number and cannot change it.
 */
using DevExpress.Blazor;

using HumanResource.Models;
using HumanResource.Services;

using Best.Controls;
using Best.Core.Components.Entry;
using Best.Modules;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Web;

namespace Best.Components.Pages.HumanResourceModule;

/// <summary>
/// The employee's document register: add a document, record validity dates,
/// warn about documents about to lapse, and correct a recorded document.
/// </summary>
public partial class EmployeeDocumentsPanel : ComponentBase
{
    /// <summary>
    /// Upload ceiling of 5 × 1024 × 1024 = 5,242,880 bytes, passed to OpenReadStream when the
    /// picked file is read.
    /// </summary>
    private const int MaxFileBytes = 5 * 1024 * 1024;

    /// <summary>
    /// Built once for the class: a value/text pair for each document type, with the text taken from
    /// EmployeeDocumentTypes.Label.
    /// </summary>
    private static readonly IReadOnlyList<TypeOption> TypeOptions = HumanResource.Models.EmployeeDocumentTypes.All
        .Select(t => new TypeOption(t, HumanResource.Models.EmployeeDocumentTypes.Label(t))).ToList();

    private static readonly List<string> AllowedExtensions = [.. EmployeeDocumentStore.AcceptedExtensions];

    private sealed record TypeOption(HumanResource.Models.EmployeeDocumentType Value, string Text);

    [CascadingParameter]
    private Task<AuthenticationState>? AuthenticationStateTask { get; set; }

    [Parameter, EditorRequired]
    public int EmployeeId { get; set; }

    [Parameter]
    public bool InitiallyExpanded { get; set; }

    /// <summary>Invoked after a document is added or corrected.</summary>
    [Parameter]
    public EventCallback OnChanged { get; set; }

    [Inject]
    private TimeProvider Clock { get; set; } = default!;

    [Inject]
    private IToastNotificationService Toasts { get; set; } = default!;

    [Inject]
    private HrAccess Access { get; set; } = default!;

    [Inject]
    private EmployeeDocumentService Documents { get; set; } = default!;

    /// <summary>
    /// Holds superseded rows as well; HeaderText and WarningCount filter them out themselves.
    /// </summary>
    private List<EmployeeDocument> docs = [];

    /// <summary>Time is never captured as DateTime.Now / DateTime.UtcNow.</summary>
    private DateTime Today => Clock.GetLocalNow().Date;

    /// <summary>
    /// Counts current documents whose ValidUntil, judged against Today by DocumentRules.ExpiryOf,
    /// is Expired or ExpiringSoon; superseded rows never count.
    /// </summary>
    private int WarningCount => docs.Count(d => !d.IsSuperseded
        && DocumentRules.ExpiryOf(d.ValidUntil, Today, 30) is DocumentExpiryState.Expired or DocumentExpiryState.ExpiringSoon);

    private string HeaderText => $"Documents ({docs.Count(d => !d.IsSuperseded)})";

    private bool expanded;
    /// <summary>
    /// Id of the employee whose documents are in docs, compared with EmployeeId on every parameter
    /// set.
    /// </summary>
    private int loadedFor;
    private bool canSeeFull;
    private string? userName;

    protected override void OnInitialized() => expanded = InitiallyExpanded;

    protected override async Task OnParametersSetAsync()
    {
        // A re-render with the same employee returns here, so an open edit and the loaded list are
        // kept.
        if (loadedFor == EmployeeId)
        {
            return;
        }

        loadedFor = EmployeeId;
        // Clears any form left over from the previous employee before that employee's list
        // replaces docs.
        CancelEdit();

        // Without a cascaded authentication state, userName stays null and canSeeFull stays false,
        // so masked numbers are locked.
        if (AuthenticationStateTask is not null)
        {
            var user = (await AuthenticationStateTask).User;
            userName = user.Identity?.Name;
            canSeeFull = await Access.CanSeeFullNumbersAsync(user);
        }

        await ReloadAsync();
    }

    private async Task ReloadAsync() => docs = await Documents.ListAsync(EmployeeId);

    /// <summary>
    /// Keeps the part before the first '@': "name@domain" gives "name", a name without '@' is
    /// returned whole, and null or empty gives empty.
    /// </summary>
    private static string ShortName(string user) =>
        string.IsNullOrEmpty(user) ? string.Empty : user.Split('@')[0];

    private static string FileUrl(EmployeeDocument d) =>
        $"/human-resource/employees/documents/{d.Id}/file";

    private void OnCustomizeElement(GridCustomizeElementEventArgs e)
    {
        // The editing highlight is checked first, so it wins over the superseded style.
        if (e.ElementType == GridElementType.DataRow
            && e.Grid.GetDataItem(e.VisibleIndex) is EmployeeDocument document)
        {
            if (editingId == document.Id)
            {
                e.CssClass = "grid-row-editing";
            }
            else if (document.IsSuperseded)
            {
                e.CssClass = "hr-row-superseded";
            }
        }
    }

    #region Editing

    private int? editingId;
    private string? newNumber;
    private bool numberLocked;
    private DateTime? newIssue;
    private DateTime? newValidUntil;
    private string? newRemarks;
    private byte[]? pendingBytes;
    private int fileInputKey;
    private string? pendingName;
    private bool busy;
    private EmployeeDocumentType newType = EmployeeDocumentType.Aadhaar;

    private void OnRowClick(GridRowClickEventArgs e)
    {
        if (e.Grid.GetDataItem(e.VisibleIndex) is not EmployeeDocument document)
        {
            return;
        }

        // Superseded rows only raise a notice; the form is left as it was.
        if (document.IsSuperseded)
        {
            Toasts.ShowToast(new ToastOptions
            {
                Text = "This document was replaced by a newer one - it is kept as history and cannot be changed.",
                RenderStyle = ToastRenderStyle.Info,
                ShowCloseButton = true
            });

            return;
        }

        editingId = document.Id;
        newType = document.DocumentType;
        // Locked only when the type is masked and the user lacks full access; the form then shows
        // the masked text.
        numberLocked = EmployeeDocumentTypes.IsMasked(document.DocumentType) && !canSeeFull;
        newNumber = numberLocked ? DocumentRules.Mask(document.DocumentNumber)
            : document.DocumentNumber;
        newIssue = document.IssueDate;
        newValidUntil = document.ValidUntil;
        newRemarks = document.Remarks;
        // Editing a row carries no file, so any pending upload is dropped.
        pendingBytes = null;
        pendingName = null;
    }

    /// <summary>The current (not superseded) document of the selected type, if any.</summary>
    private EmployeeDocument? ReplacesCurrent => !EmployeeDocumentTypes.IsSingleValued(newType)
        ? null
        : docs.FirstOrDefault(d => d.DocumentType == newType && !d.IsSuperseded);

    private void CancelEdit()
    {
        editingId = null;
        newType = EmployeeDocumentType.Aadhaar;
        newNumber = null;
        numberLocked = false;
        newIssue = null;
        newValidUntil = null;
        newRemarks = null;
        pendingBytes = null;
        pendingName = null;
        fileInputKey++;
    }

    private void OnFileRemoved()
    {
        pendingBytes = null;
        pendingName = null;
    }

    private async Task OnFilesUploadingAsync(FilesUploadingEventArgs e)
    {
        // Only the first file is used, and its extension is checked by ContentTypeFor before
        // anything is read.
        var file = e.Files.FirstOrDefault();
        if (file is null)
        {
            return;
        }

        if (EmployeeDocumentStore.ContentTypeFor(file.Name) is null)
        {
            Fail($"\"{EmployeeDocumentStore.SafeDisplayName(file.Name)}\" is not a PDF, JPG or PNG file.");

            return;
        }

        // The whole file, up to MaxFileBytes, is buffered in memory until it is saved or removed.
        await using var stream = file.OpenReadStream(MaxFileBytes, file.CancellationTokenSource.Token);
        using var buffer = new MemoryStream();
        await stream.CopyToAsync(buffer);

        pendingBytes = buffer.ToArray();
        pendingName = file.Name;

        // Asks for a re-render after the asynchronous read so the pending file state is shown.
        StateHasChanged();
    }

    private async Task SaveAsync()
    {
        // Stops a second save from starting while the first one is still awaiting the service.
        if (busy)
        {
            return;
        }

        busy = true;

        try
        {
            if (editingId is int id)
            {
                // When locked, the stored number from docs is sent so the masked text never
                // overwrites it; if the row is no longer in docs, this is null.
                var number = numberLocked
                    ? docs.FirstOrDefault(d => d.Id == id)?.DocumentNumber
                    : newNumber;

                await Documents.UpdateDetailsAsync(id, number, newIssue, newValidUntil, newRemarks, userName);
                Succeed("Document updated.");
            }
            else
            {
                // With no upload, null content is passed; the stream is disposed once AddAsync
                // returns.
                using var content = pendingBytes is null ? null : new MemoryStream(pendingBytes);

                var document = await Documents.AddAsync(EmployeeId,
                    new NewEmployeeDocument(newType, newNumber, newIssue, newValidUntil, newRemarks,
                        content, pendingName), userName);

                Succeed($"{EmployeeDocumentTypes.Label(document.DocumentType)} added.");
            }

            // Runs only on success. On an EmployeeDocumentException the form keeps its values so
            // the user can correct them. Other exceptions propagate, and finally still clears
            // busy.
            CancelEdit();
            await ReloadAsync();
            await OnChanged.InvokeAsync();
        }
        catch (EmployeeDocumentException ex)
        {
            Fail(ex.Message);
        }
        finally
        {
            busy = false;
        }
    }

    /// <summary>
    /// Fail and Succeed differ only in the toast style.
    /// </summary>
    private void Fail(string text) => Toasts.ShowToast(new ToastOptions
    {
        Text = text,
        RenderStyle = ToastRenderStyle.Danger,
        ShowCloseButton = true
    });

    private void Succeed(string text) => Toasts.ShowToast(new ToastOptions
    {
        Text = text,
        RenderStyle = ToastRenderStyle.Success,
        ShowCloseButton = true
    });

    #endregion
}
