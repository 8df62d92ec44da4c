using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Best.ApiClient;
using Best.Desktop.Pages.Panels;
using Best.Mobile.Core;
using Best.Mobile.Core.Controls;
using Best.Mobile.Core.Model;
using Best.Mobile.Core.Pages;
using Best.Mobile.Core.Services;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

namespace Best.Desktop.Pages
{
    public sealed class EntityWorkspaceView : ContentView
    {
        private readonly EntityForm form;
        private readonly EntityGridView grid;
        private readonly Label banner;
        private readonly Button print;
        private readonly Button pdf;
        private readonly SessionService session;
        private readonly EntityDef def;
        private int? selectedId;
        private JsonObject? prefill;

        public EntityWorkspaceView(SessionService session, EntityDef def)
        {
            this.session = session;
            this.def = def;
            // ResetClearsToNew makes Reset return the form to a blank new record rather than
            // reloading the current one.
            form = new EntityForm(session, def, null) { ResetClearsToNew = true };
            form.OpenOther += (route, values) => OpenOtherRequested?.Invoke(route, values);
            // Extra panels depend on the record type; other keys get the plain form. The profit
            // panel takes the stages panel, so stages must be built first.
            switch (def.Key)
            {
                case "invoices":
                    form.AddPanel(new InvoiceAdvancesPanel(session, form));
                    break;
                case "projects":
                    var stages = new ProjectStagesPanel(session, form);
                    form.AddPanel(stages);
                    form.AddPanel(new ProjectProfitPanel(session, form, stages));
                    break;
                case "purchase-bills":
                    form.AddPanel(new BillRatesPanel(form));
                    form.AddPanel(new BillScanPanel(session, form));
                    break;
                case "employees":
                    form.AddPanel(new EmployeeDocumentsPanel(session, form));
                    form.AddPanel(new IdCardsPanel(session, form));
                    break;
            }

            grid = new EntityGridView(session, def);
            grid.RowSelected += async id =>
            {
                selectedId = id;
                // The buttons are shown before the form finishes loading, so they always match the
                // record that was picked, even while its fields are still filling in.
                print.IsVisible = pdf.IsVisible = PrintKind is not null;
                await form.ShowAsync(id);
                form.FocusFirstField();
            };
            // A record opened from inside the form itself (not through the grid) becomes the print
            // target too; the grid row is unselected because it no longer matches.
            form.RecordOpened += openedId =>
            {
                selectedId = openedId;
                grid.ClearSelection();
                print.IsVisible = pdf.IsVisible = PrintKind is not null;
            };
            grid.AddNewRequested += async () =>
            {
                await form.ShowAsync(null);
                grid.ClearSelection();
                selectedId = null;
                print.IsVisible = pdf.IsVisible = false;
                form.FocusFirstField();
            };
            // The grid is reloaded before the form is reset so the list already shows the saved
            // row when the banner appears.
            form.Saved += async message =>
            {
                await grid.ReloadAsync();
                // After a save the form goes back to a blank new record and the selection is
                // cleared, so Print and PDF hide until a saved row is picked again.
                await form.ShowAsync(null);
                grid.ClearSelection();
                selectedId = null;
                print.IsVisible = pdf.IsVisible = false;
                await ShowSavedAsync(message);
            };
            // SavedNew is handled apart from Saved so that only a newly created record is offered
            // for printing, under the serial the server gave it.
            form.SavedNew += async (newId, serial) => await OfferPrintAsync(newId, serial);

            banner = new Label
            {
                IsVisible = false,
                BackgroundColor = BestTheme.Success,
                TextColor = Colors.White,
                Padding = new Thickness(14, 8),
                FontSize = 13,
            };
            print = DocumentButton("Print", "Prints this saved record on the printer set in Company Setup (a PDF if it cannot be reached)", PrintAsync);
            pdf = DocumentButton("PDF", "Opens this record's printed copy as a PDF", OpenPdfAsync);

            var root = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Star),
                },
            };
            var buttons = new HorizontalStackLayout
            {
                Spacing = 8,
                HorizontalOptions = LayoutOptions.End,
                Margin = new Thickness(0, 4, 14, 0),
            };
            buttons.Children.Add(print);
            buttons.Children.Add(pdf);

            var top = new VerticalStackLayout();
            top.Children.Add(AccountingBand());
            top.Children.Add(banner);
            top.Children.Add(buttons);
            root.Add(top, 0, 0);
            root.Add(new SplitPane(form, grid, 0.55), 0, 1);
            Content = root;

            Loaded += async (_, _) =>
            {
                await form.EnsureLoadedAsync();
                await grid.ReloadAsync();
                // A prefill that arrives before the view loads is held until the form and grid are
                // ready, then cleared before use so a second Loaded does not start the same new
                // record again.
                if (prefill is { } values)
                {
                    prefill = null;
                    await form.StartNewWithAsync(values);
                }
            };
        }

        public event Action<string, JsonObject>? OpenOtherRequested;

        /// <summary>
        /// This only stores the values; they are applied on the next Loaded event, and a later call
        /// before then replaces an earlier one.
        /// </summary>
        public void PrefillWhenReady(JsonObject values) => prefill = values;

        public Task SaveAsync() => form.SaveAsync();

        public Task ResetAsync() => form.ResetAsync();

        public bool HasUnsavedWork => form.HasUnsavedWork;

        public bool KeepDraft() => form.KeepDraft(false);

        public void FocusSearch() => grid.FocusSearch();

        // Print and PDF apply to a result the user has SAVED, so a record that is
        // being added or edited (with unsaved changes) cannot be printed first.
        private string? PrintKind => def.Key switch
        {
            "proposals" => "proposal",
            "invoices" => "invoice",
            "receipts" => "receipt",
            _ => null,
        };

        private View AccountingBand()
        {
            var band = new VerticalStackLayout { Spacing = 2, IsVisible = false, Padding = new Thickness(14, 6, 14, 0) };
            // The band stays hidden and empty on pages whose route is not under /accounting, so
            // nothing on them calls the company or year APIs.
            if (def.Route?.StartsWith("/accounting", StringComparison.OrdinalIgnoreCase) != true)

                return band;
            var address = new Label { FontSize = 12, TextColor = BestTheme.TextMuted };
            var context = new Label { FontSize = 13, FontAttributes = FontAttributes.Bold, TextColor = BestTheme.Primary };
            var year = new Label { FontSize = 12, Padding = new Thickness(8, 4), TextColor = BestTheme.TextStrong };
            // A chip behind the year text rather than a banner down the whole
            // window: the user should see the year at a glance but not have it
            // shout over the page from edge to edge.
            var yearBox = new Border
            {
                StrokeThickness = 0,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 4 },
                Content = year,
            };
            band.Add(address);
            band.Add(context);
            band.Add(yearBox);
            band.Loaded += async (_, _) =>
            {
                try
                {
                    var company = await session.Api.GetCompanyAsync();
                    var parts = new[] { company.AddressLine1, company.AddressLine2, company.City }
                        .Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
                    // Blank address parts are left out, so the line never shows stray commas; with
                    // none at all, the text says where to set the address.
                    address.Text = parts.Count > 0 ? string.Join(", ", parts) : "Company address not set - add it under Contracting > Company Setup.";
                    var fy = await session.Api.GetAccountingYearAsync();
                    // Everyone's figures: this band carries no department selector.
                    context.Text = "All departments - FY " + fy.Name;
                    var open = string.Equals(fy.Status, "Open", StringComparison.OrdinalIgnoreCase);
                    year.Text = $"Financial year {fy.Name} ({fy.StartDate:dd-MMM-yyyy} to {fy.EndDate:dd-MMM-yyyy}) - "
                              + (open ? "open" : "CLOSED: nothing can be posted or changed")
                              + (open && fy.PostingLockedThrough is { } lock_ ? $" - entries up to {lock_:dd-MMM-yyyy} are locked" : string.Empty);
                    yearBox.BackgroundColor = open ? Color.FromArgb("#CFF4FC") : Color.FromArgb("#FFF3CD");
                    band.IsVisible = true;
                }
                catch (ApiException x) when (x.Status is System.Net.HttpStatusCode.BadRequest or System.Net.HttpStatusCode.NotFound)
                {
                    // No period is set up: a state rather than a fault, and the
                    // way out is named so nobody is left guessing.
                    year.Text = "No financial year has been set up yet, so there are no books to work in. A Super Admin creates the first one under Administration > Financial Years.";
                    yearBox.BackgroundColor = Color.FromArgb("#FFF3CD");
                    band.IsVisible = true;
                }
                catch (ApiException)
                {
                    // The unavailable state: the books could not be read, so
                    // nobody should see a bar carrying a date that is not there.
                }
            };
            return band;
        }

        private static Button DocumentButton(string text, string tip, Func<Task> click)
        {
            var button = new Button { Text = text, IsVisible = false, HeightRequest = 34, MinimumWidthRequest = 80, CornerRadius = 6, BackgroundColor = Colors.Transparent, TextColor = BestTheme.Primary, BorderColor = BestTheme.Primary, BorderWidth = 1 };
            button.Command = new Command(async () => await click());
            ToolTipProperties.SetText(button, tip);
            return button;
        }

        private Task PrintAsync() => selectedId is { } id ? PrintAsync(id, null) : Task.CompletedTask;

        /// <summary>
        /// Has the saved record printed on the printer set in Company Setup.
        /// When the printer cannot be reached the document is saved as a PDF
        /// instead, and the message says where - a silent failure here would
        /// look like the printer simply swallowed the job.
        /// </summary>
        private async Task PrintAsync(int id, string? serial)
        {
            // PrintKind is checked again here because this path is also reached from
            // OfferPrintAsync, not only from the button.
            if (PrintKind is not { } kind)
                return;
            var label = def.Title + (string.IsNullOrEmpty(serial) ? string.Empty : " " + serial);
            // The button is disabled while the job runs so a second click cannot send the same
            // document twice; the finally block always puts the text and state back, even on
            // failure.
            print.IsEnabled = false;
            print.Text = "Printing...";
            try
            {
                var result = await session.Api.PrintDocumentAsync(kind, id);
                if (result.Printed)
                {
                    var name = string.IsNullOrWhiteSpace(result.Printer) ? "the printer" : $"\"{result.Printer}\"";
                    await ShowSavedAsync($"Sent {label} to {name}.");
                    return;
                }
                // The printer could not take it, so the user still gets the
                // record - just in an electronic form.
                var saved = await SavePdfAsync(kind, id, Downloads());
                // A null path means SavePdfAsync has already shown its own message, so nothing
                // more is said here; a second banner would only cover the first.
                if (saved is not null)
                    await ShowSavedAsync($"Could not print ({result.Reason ?? "unknown error"}). The PDF was saved to your Downloads folder: {Path.GetFileName(saved)}", error: true);
            }
            catch (ApiException ex)
            {
                await ShowSavedAsync("Could not print: " + ex.FullMessage, error: true);
            }
            finally
            {
                print.Text = "Print";
                print.IsEnabled = true;
            }
        }

        private async Task OpenPdfAsync()
        {
            if (PrintKind is not { } kind || selectedId is not { } id)
                return;
            pdf.IsEnabled = false;
            try
            {
                // Saved rather than opened in place: a PDF cannot be shown
                // from memory, and an empty viewer is worse than a file on disk.
                var saved = await SavePdfAsync(kind, id, Downloads());
                if (saved is not null)
                    await Launcher.Default.OpenAsync(new OpenFileRequest("Best", new ReadOnlyFile(saved)));
            }
            catch (ApiException ex) { await ShowSavedAsync(ex.FullMessage, error: true); }
            finally { pdf.IsEnabled = true; }
        }

        /// <summary>
        /// Asks, once a new document has been saved, whether to print it.
        /// Declining is a complete act on its own.
        /// </summary>
        private async Task OfferPrintAsync(int id, string? serial)
        {
            // Only record types with a printed form (proposals, invoices, receipts) are ever
            // offered a print.
            if (PrintKind is null)
                return;
            try
            {
                // If the print settings cannot be read, the prompt is skipped rather than shown,
                // so a save is never followed by an error about printing.
                var settings = await session.Api.GetPrintSettingsAsync();
                if (!settings.AskToPrintAfterSave)
                    return;
            }
            catch (ApiException) { return; }

            // With no window or page to show the question on, the offer is dropped quietly and
            // nothing is printed.
            var page = Window?.Page;
            if (page is not null && await page.DisplayAlertAsync("Print", $"Print this {def.Title} now?", "Yes", "No"))
                await PrintAsync(id, serial);
        }

        /// <summary>
        /// Downloads a document and saves it where the user can find it,
        /// under the name the server gives it.
        /// </summary>
        /// <returns>The path it was saved to, or null if it could not be.</returns>
        private async Task<string?> SavePdfAsync(string kind, int id, string folder)
        {
            var (bytes, name) = await session.Api.GetDocumentFileAsync(kind, id);
            // The folder argument is not passed on: where the file lands, and its name, come from
            // DownloadsFolder and the server.
            var (saved, message) = await DownloadsFolder.SaveAsync(Window?.Page, bytes, name);
            if (saved is null)
                await ShowSavedAsync(message ?? "The PDF could not be saved.", error: message?.StartsWith("Kept", StringComparison.Ordinal) != true);
            return saved;
        }

        /// <summary>Where downloads are saved.</summary>
        private static string Downloads() => DownloadsFolder.Path;

        private async Task ShowSavedAsync(string message, bool error = false)
        {
            banner.Text = message;
            banner.BackgroundColor = error ? BestTheme.Danger : BestTheme.Success;
            banner.IsVisible = true;
            // Errors stay up for 9 seconds and other messages for 4, so a failure is on screen
            // long enough to be read.
            await Task.Delay(error ? 9000 : 4000);
            // Only the message that raised the banner hides it: if a later message has replaced it
            // meanwhile, this older delay ends without clearing the newer one.
            if (banner.Text == message)
                banner.IsVisible = false;
        }
    }
}
