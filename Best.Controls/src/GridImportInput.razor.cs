/*
 * Lets a user pick one CSV file through a hidden file input, reads it into a string and passes it
 * to Host.ImportCsvAsync. Whenever Host.ImportPreview is set, it renders a popup listing each
 * preview row with its problem and one editable text box per column. Each edit writes into that
 * row's Cells and calls Host.RecheckImportAsync. Cancel, the popup's own close and Import go to
 * Host.CancelImport and Host.ConfirmImportAsync. Host owns all import state, and this component
 * only draws it on each render and forwards actions.
 */
using System.IO;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;

namespace Best.Controls;

/// <summary>
/// The invisible file-picker behind "Import CSV". A hidden <c>DxFileInput</c> is opened by the
/// toolbar's import button through <c>ExternalSelectButtonCssSelector</c>. The picked file's content
/// goes straight to the page's import pipeline, and its preview is shown in a popup where problem
/// values can be corrected before Import.
/// </summary>
public class GridImportInput : ComponentBase
{
    /// <summary>
    /// Given to the picker as AllowedFileExtensions, so only .csv files can be chosen; whatever is
    /// picked is still read and handed on as plain text.
    /// </summary>
    private static readonly List<string> AllowedExtensions = [".csv"];
    /// <summary>
    /// 5 * 1024 * 1024 = 5,242,880 bytes. It is used both as the picker's MaxFileSize and as the
    /// read limit in OnFilesUploadingAsync, so changing it here keeps the two in step.
    /// </summary>
    private const int MaxBytes = 5 * 1024 * 1024;

    /// <summary>
    /// Every value the popup shows and every import action goes through Host. It is read at render
    /// time, so it must be set before the first render.
    /// </summary>
    [Parameter, EditorRequired]
    public IPagedEntryGrid Host { get; set; } = default!;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // The d-none class keeps the input from ever showing. ExternalSelectButtonCssSelector lets
        // an element matching .grid-import-btn elsewhere in the page open its file dialog.
        __builder.OpenComponent<DevExpress.Blazor.DxFileInput>(0);
        __builder.AddComponentParameter(1, "CssClass", (object)"d-none grid-import-input");
        __builder.AddComponentParameter(2, "ExternalSelectButtonCssSelector", (object)".grid-import-btn");
        __builder.AddComponentParameter(3, "AllowedFileExtensions", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<List<string>>(AllowedExtensions));
        __builder.AddComponentParameter(4, "MaxFileSize", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(MaxBytes));
        __builder.AddComponentParameter(5, "AllowMultiFileUpload", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(false));
        // Instant mode raises FilesUploading as soon as a file is chosen, with no separate upload
        // step, so picking a file starts the import at once.
        __builder.AddComponentParameter(6, "UploadMode", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<DevExpress.Blazor.UploadMode>(DevExpress.Blazor.UploadMode.Instant));
        __builder.AddComponentParameter(7, "FilesUploading", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<DevExpress.Blazor.FilesUploadingEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<DevExpress.Blazor.FilesUploadingEventArgs>((object)this, new Func<DevExpress.Blazor.FilesUploadingEventArgs, Task>(this.OnFilesUploadingAsync))));
        __builder.CloseComponent();
        // Read into a local that the popup templates capture. While it is null no popup is
        // rendered at all, and the popup appears on the first render after Host sets it.
        CsvImportPreview preview = Host.ImportPreview;
        if (preview != null)
        {
            __builder.OpenComponent<DevExpress.Blazor.DxPopup>(8);
            // Fixed at true, because whether the popup exists is decided by the null check above.
            // A user close reports false through VisibleChanged, which cancels the import.
            __builder.AddComponentParameter(9, "Visible", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
            __builder.AddComponentParameter(10, "VisibleChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<bool>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>((object)this, new Action<bool>(this.OnPopupVisibleChanged))));
            __builder.AddComponentParameter(11, "HeaderText", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>("Import " + preview.FileName));
            __builder.AddComponentParameter(12, "Width", (object)"min(1100px, 96vw)");
            // Outside clicks are ignored so that a stray click can't close the popup and, through
            // OnPopupVisibleChanged, discard the preview along with any corrections.
            __builder.AddComponentParameter(13, "CloseOnOutsideClick", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(false));
            __builder.AddComponentParameter(14, "CssClass", (object)"csv-import-preview");
            __builder.AddAttribute(15, "BodyContentTemplate", (Microsoft.AspNetCore.Components.RenderFragment<IPopupElementInfo>)(popupContext => __builder2 =>
                  {
                      __builder2.OpenElement(16, "p");
                      __builder2.AddAttribute(17, "id", (object)"csvImportSummary");
                      __builder2.AddAttribute(18, "class", (object)"mb-2");
                      // With no problem rows and 12 accepted rows, this reads "All 12 rows are
                      // accepted. Press Import to save them."; otherwise the accepted and problem
                      // counts are shown separately.
                      if (preview.ProblemRows == 0)
                      {
                          __builder2.OpenElement(19, "span");
                          __builder2.AddContent(20, (object)"All ");
                          __builder2.AddContent(21, (object)preview.AcceptedRows);
                          __builder2.AddContent(22, (object)" rows are accepted. Press Import to save them.");
                          __builder2.CloseElement();
                      }
                      else
                      {
                          __builder2.OpenElement(23, "span");
                          __builder2.AddContent(24, (object)preview.AcceptedRows);
                          __builder2.AddContent(25, (object)" row");
                          // Singular only for exactly one: 1 gives "1 row accepted", while 0 or 3
                          // give "0 rows" or "3 rows".
                          __builder2.AddContent(26, (object)(preview.AcceptedRows == 1 ? "" : "s"));
                          __builder2.AddContent(27, (object)" accepted, ");
                          __builder2.OpenElement(28, "strong");
                          __builder2.AddAttribute(29, "class", (object)"text-danger");
                          __builder2.AddContent(30, (object)preview.ProblemRows);
                          __builder2.AddContent(31, (object)" with a problem");
                          __builder2.CloseElement();
                          __builder2.AddMarkupContent(32, ".\r\n                        Correct a value here and it turns black. Anything still wrong at Import is added inactive with a placeholder and stays under the notification bell until it is corrected. Nothing is saved until you press Import.");
                          __builder2.CloseElement();
                      }
                      __builder2.CloseElement();
                      __builder2.AddMarkupContent(33, "\r\n            ");
                      __builder2.OpenComponent<DevExpress.Blazor.DxGrid>(34);
                      // Binds the preview's own row objects. The cell templates below read and
                      // write row.Cells on these same objects, so edits change the preview in
                      // place.
                      __builder2.AddComponentParameter(35, "Data", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<object>((object)preview.Rows));
                      __builder2.AddComponentParameter(36, "TextWrapEnabled", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(false));
                      // With the pager hidden and a 500-row page size, the preview is shown as one
                      // page without page switching.
                      __builder2.AddComponentParameter(37, "PagerVisible", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(false));
                      __builder2.AddComponentParameter(38, "PageSize", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(500));
                      __builder2.AddComponentParameter(39, "VirtualScrollingEnabled", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(false));
                      __builder2.AddComponentParameter(40, "CssClass", (object)"csv-import-grid");
                      __builder2.AddComponentParameter(41, "ColumnResizeMode", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<DevExpress.Blazor.GridColumnResizeMode>(DevExpress.Blazor.GridColumnResizeMode.NextColumn));
                      __builder2.AddAttribute(42, "Columns", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 =>
                      {
                          __builder3.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(43);
                          __builder3.AddComponentParameter(44, "FieldName", (object)"Number");
                          __builder3.AddComponentParameter(45, "Caption", (object)"Row");
                          __builder3.AddComponentParameter(46, "Width", (object)"64px");
                          __builder3.CloseComponent();
                          __builder3.AddMarkupContent(47, "\r\n                    ");
                          __builder3.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(48);
                          __builder3.AddComponentParameter(49, "FieldName", (object)"Problem");
                          __builder3.AddComponentParameter(50, "Caption", (object)"Problem");
                          __builder3.AddComponentParameter(51, "Width", (object)"280px");
                          __builder3.AddAttribute(52, "CellDisplayTemplate", (Microsoft.AspNetCore.Components.RenderFragment<DevExpress.Blazor.GridDataColumnCellDisplayTemplateContext>)(context => __builder4 =>
                          {
                              // HasProblem is read on each render, so a row whose problem has gone
                              // shows Corrected on the next render, whether or not it was edited.
                              CsvImportRow row = (CsvImportRow)context.DataItem;
                              if (row.HasProblem)
                              {
                                  __builder4.OpenElement(53, "span");
                                  __builder4.AddAttribute(54, "class", (object)"text-danger fw-semibold csv-import-problem");
                                  __builder4.AddContent(55, (object)row.Problem);
                                  __builder4.CloseElement();
                              }
                              else
                                  __builder4.AddMarkupContent(56, "<span class=\"csv-import-resolved\">Corrected</span>");
                          }));
                          __builder3.CloseComponent();
                          // Adds one editable column per entry of preview.Columns, in order. A
                          // column's position is both its caption index and the index into every
                          // row's Cells.
                          for (int i = 0; i < preview.Columns.Count; ++i)
                          {
                              // Copies the counter for the lambdas below. A C# for loop shares one
                              // i across iterations, so without the copy every template and
                              // TextChanged handler would see i equal to Columns.Count after the
                              // loop and index past the end of Cells.
                              int column = i;
                              __builder3.OpenComponent<DevExpress.Blazor.DxGridDataColumn>(57);
                              // Field names Cell0, Cell1, ... are unbound string columns. The
                              // display template reads row.Cells[column] itself, so the name only
                              // has to differ between columns.
                              __builder3.AddComponentParameter(58, "FieldName", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)("Cell" + (column.ToString()))));
                              __builder3.AddComponentParameter(59, "Caption", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(preview.Columns[column]));
                              __builder3.AddComponentParameter(60, "UnboundType", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<DevExpress.Blazor.GridUnboundColumnType>(DevExpress.Blazor.GridUnboundColumnType.String));
                              __builder3.AddComponentParameter(61, "Width", (object)"170px");
                              __builder3.AddAttribute(62, "CellDisplayTemplate", (Microsoft.AspNetCore.Components.RenderFragment<DevExpress.Blazor.GridDataColumnCellDisplayTemplateContext>)(context => __builder4 =>
                              {
                                  CsvImportRow row = (CsvImportRow)context.DataItem;
                                  __builder4.OpenComponent<DevExpress.Blazor.DxTextBox>(63);
                                  __builder4.AddComponentParameter(64, "Text", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(row.Cells[column]));
                                  __builder4.AddComponentParameter(65, "TextChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<string>>(EventCallback.Factory.Create<string>((object)this, (Func<string, Task>)(value => this.CorrectAsync(row, column, value)))));
                                  // Red text while the row still has a problem. Null leaves the
                                  // default colour, so when a recheck clears the problem, all of
                                  // that row's inputs return to normal.
                                  __builder4.AddComponentParameter(66, "InputCssClass", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(row.HasProblem ? "text-danger" : null));
                                  __builder4.AddComponentParameter(67, "CssClass", (object)"csv-import-cell");
                                  // Builds a separate input id from the row number and the column,
                                  // e.g. row 7, column 2 gives csvImport7_2.
                                  __builder4.AddComponentParameter(68, "InputId", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>((string)("csvImport" + row.Number + "_" + column)));
                                  __builder4.CloseComponent();
                              }));
                              __builder3.CloseComponent();
                          }
                      }));
                      __builder2.CloseComponent();
                  }));
            __builder.AddAttribute(69, "FooterContentTemplate", (Microsoft.AspNetCore.Components.RenderFragment<IPopupElementInfo>)(footerContext => __builder2 =>
                  {
                      __builder2.OpenElement(70, "div");
                      __builder2.AddAttribute(71, "class", (object)"d-flex gap-2 justify-content-end w-100");
                      __builder2.OpenComponent<DevExpress.Blazor.DxButton>(72);
                      __builder2.AddComponentParameter(73, "Text", (object)"Cancel");
                      __builder2.AddComponentParameter(74, "CssClass", (object)"csv-import-cancel");
                      __builder2.AddComponentParameter(75, "RenderStyle", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<DevExpress.Blazor.ButtonRenderStyle>(DevExpress.Blazor.ButtonRenderStyle.Secondary));
                      __builder2.AddComponentParameter(76, "RenderStyleMode", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<DevExpress.Blazor.ButtonRenderStyleMode>(DevExpress.Blazor.ButtonRenderStyleMode.Outline));
                      // Cancel calls Host.CancelImport directly, the same call the popup's own
                      // close reaches through OnPopupVisibleChanged.
                      __builder2.AddComponentParameter(77, "Click", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object)this, new Action(this.Host.CancelImport))));
                      __builder2.CloseComponent();
                      __builder2.AddMarkupContent(78, "\r\n                ");
                      __builder2.OpenComponent<DevExpress.Blazor.DxButton>(79);
                      __builder2.AddComponentParameter(80, "Text", (object)"Import");
                      __builder2.AddComponentParameter(81, "CssClass", (object)"csv-import-confirm");
                      __builder2.AddComponentParameter(82, "data-vk-primary", (object)"true");
                      __builder2.AddComponentParameter(83, "RenderStyle", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<DevExpress.Blazor.ButtonRenderStyle>(DevExpress.Blazor.ButtonRenderStyle.Primary));
                      // The callback has this as receiver, so this component re-renders once
                      // ConfirmImportAsync completes, and drops the popup if ImportPreview is null
                      // by then.
                      __builder2.AddComponentParameter(84, "Click", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object)this, new Func<Task>(this.Host.ConfirmImportAsync))));
                      __builder2.CloseComponent();
                      __builder2.CloseElement();
                  }));
            __builder.CloseComponent();
        }
    }

    /// <summary>
    /// Stores the edited text into the row in place, turning a null from the text box into an empty
    /// string. It returns the RecheckImportAsync task so the TextChanged callback awaits it, and
    /// this component then re-renders with whatever HasProblem and Problem hold afterwards.
    /// </summary>
    private Task CorrectAsync(CsvImportRow row, int column, string value)
    {
        row.Cells[column] = value ?? string.Empty;
        return Host.RecheckImportAsync();
    }

    // Dismissing the popup by any route (e.g. its close button) backs out like Cancel - the preview
    // is re-derivable (reselect the file) and holding it open over a blank page is worse.
    private void OnPopupVisibleChanged(bool visible)
    {
        // Only a report of false acts; true leaves the preview as it is.
        if (!visible)
            Host.CancelImport();
    }

    /// <summary>
    /// Reads the picked file and hands its content to the page's import pipeline.
    /// </summary>
    private async Task OnFilesUploadingAsync(FilesUploadingEventArgs e)
    {
        // Only the first file is used. With none, Host is not called.
        var file = e.Files.FirstOrDefault();
        if (file == null)
            return;

        string content;
        // The read is capped at MaxBytes and tied to the file's cancellation token. The stream and
        // the reader are both disposed before Host is called.
        await using (var stream = file.OpenReadStream(MaxBytes, file.CancellationTokenSource.Token))
        using (var reader = new StreamReader(stream))
            content = await reader.ReadToEndAsync();

        // In, and the visible result: a preview of what will be added and what needs fixing -
        // nothing is saved yet, that's what Import confirms.
        await Host.ImportCsvAsync(file.Name, content);
    }
}
