using Best.Controls;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;

namespace Best.Core.Entry;

/// <summary>
/// What <see cref="Components.Entry.EntryScreen"/> needs of the page it draws (an
/// <see cref="EntryPage{TEntity, TContext}"/>): the form's record and state, the list's page, the verbs
/// of the form's buttons, and the list's paging, export, import and drafts.
/// </summary>
public interface IEntryScreen : IPagedEntryGrid, IDraftHost
{
    /// <summary>The page itself, which handles the screen's events (and so renders after them).</summary>
    IHandleEvent Receiver { get; }

    string RootId { get; }
    string EntityLabel { get; }
    string SerialInputId { get; }
    bool IsLoading { get; }
    bool IsEditing { get; }
    EditContext EditContext { get; }

    /// <summary>The records on the list's current page.</summary>
    object GridItems { get; }

    string NewEntryTitle { get; }
    bool EditPaneCollapsed { get; set; }
    bool GridPaneCollapsed { get; set; }
    string SubmitText { get; }
    string SaveTooltip { get; }
    string ResetText { get; }
    string ResetTooltip { get; }
    bool ResetEnabled { get; }

    bool HasUnsavedChanges();
    void StartNew();
    Task SaveAsync();
    void ResetForm();
    Task OnGridRowClick(GridRowClickEventArgs e);
    void OnCustomizeElement(GridCustomizeElementEventArgs e);

    /// <summary>True once after the form was started anew, for the screen to put the caret in it.</summary>
    bool TakeFocusRequest();
}
