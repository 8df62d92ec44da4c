/*
 * Loads the company profile, lets the user edit it in a hand-built DevExpress form and writes it
 * back to the database. Two copies are kept: `saved` is the last loaded or persisted state, and
 * `profile` is the clone the inputs bind to. Undo re-clones `saved`, and `IsModified` compares the
 * JSON of both. `OnInitializedAsync` must finish loading the settings and the server's printer
 * list before `isLoading` is cleared. Clearing it swaps the skeleton for the form and lets
 * `OnAfterRenderAsync` attach the keyboard script. The Printing group can send a test page to the
 * printer named in the unsaved edits.
 */
using Contracting.Data;
using Contracting.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Best.Controls;
using Best.Core.Components.Layout;
using Best.Core.Entry;
using DevExpress.Blazor;
using Best.Printing;
using Microsoft.JSInterop;
using System.Linq.Expressions;
using System.Text.Json;

namespace Best.Components.Pages.ContractingModule;

/// <summary>
/// The render mode comes from the nested `PageRenderModeAttribute` at the end of the class, which
/// returns `InteractiveNoPrerender`.
/// </summary>
[CompanySetup.PageRenderMode]
[Authorize(Policy = "PageAccess")]
[Route("/contracting/company-setup")]
public class CompanySetup : ComponentBase
{
    /// <summary>
    /// Runs after every render once loading is done, not only the first, so each later render calls
    /// the script again with the same root id and button selectors.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // `firstRender` is not used, because the first render shows the skeleton, which has no
        // `.save-btn` or `.reset-btn` for the script to find.
        if (!isLoading)
            await JS.InvokeVoidAsync("formKeyboard.init",
                "companySetupRoot", ".save-btn", ".reset-btn");
    }

    [Inject] private PrintFlow Flow { get; set; } = default!;
    [Inject] private IDirectPrintService DirectPrint { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private IToastNotificationService ToastService { get; set; } = default!;
    /// <summary>
    /// No context is held by the page: `CompanySettings.GetAsync` receives the factory, and
    /// `SaveAsync` creates and disposes its own context.
    /// </summary>
    [Inject] private IDbContextFactory<ContractingDbContext> DbFactory { get; set; } = default!;

    /// <summary>
    /// The editable copy that every input reads and writes; it is replaced by a fresh clone of
    /// `saved` after a load, a save or an Undo.
    /// </summary>
    private CompanyProfile profile = new();
    /// <summary>
    /// The reference state, which is only read by `Reset` and `IsModified` and is never bound to an
    /// input.
    /// </summary>
    private CompanyProfile saved = new();
    /// <summary>
    /// Starts true so the first render shows the skeleton; it becomes false only at the end of
    /// `OnInitializedAsync`.
    /// </summary>
    private bool isLoading = true;
    /// <summary>
    /// A non-breaking space, used as the caption of the test-print item. It is a non-null caption
    /// that shows nothing, whereas `Item` omits a null caption entirely.
    /// </summary>
    private const string NoCaption = "\u00A0";

    /// <summary>
    /// Handed to `ValidationSummaryBox`; each entry pairs a `CompanyProfile` property name with the
    /// selector of its input. The Name and GSTIN selectors match the `InputId` values given to
    /// `TextInput` further down.
    /// </summary>
    private static readonly (string Field, string TargetId)[] ValidatedFields =
    {
        (nameof(CompanyProfile.Name), "#companyNameInput"),
        (nameof(CompanyProfile.Phone), "#companyPhoneInput"),
        (nameof(CompanyProfile.Gstin), "#companyGstinInput"),
        (nameof(CompanyProfile.Email), "#companyEmailInput")
    };
    /// <summary>
    /// Holds only the default label until `LoadPrintersAsync` rebuilds it; the label always stays
    /// at index 0.
    /// </summary>
    private List<string> printerChoices = new() { DefaultPrinterLabel };
    private const string DefaultPrinterLabel = "Default printer";
    /// <summary>
    /// Drives the printer-count sentence in the Printing hint.
    /// </summary>
    private int printersFound;
    /// <summary>
    /// True while a test print is running; the Test print button is disabled for that time.
    /// </summary>
    private bool testing;

    /// <summary>
    /// The settings are read first, then the printers, and only then is `profile` cloned and
    /// `isLoading` cleared. Nothing here catches exceptions, so a failure in either call leaves
    /// `isLoading` true.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        saved = await CompanySettings.GetAsync(DbFactory);
        await LoadPrintersAsync();
        profile = saved.Clone();
        isLoading = false;
    }

    /// <summary>
    /// Bound to the EditForm's `OnValidSubmit`, so it runs only after the DataAnnotations
    /// validation has passed.
    /// </summary>
    private async Task SaveAsync()
    {
        try
        {
            using var context = await DbFactory.CreateDbContextAsync();
            // Treats the table as holding a single profile: the row with the lowest Id is updated
            // and any others are ignored. When the table is empty, a new row is added instead.
            var row = await context.CompanyProfiles.OrderBy(p => p.Id).FirstOrDefaultAsync();
            if (row == null)
            {
                row = new CompanyProfile();
                context.CompanyProfiles.Add(row);
            }

            // Copies the edited values onto the row the context tracks, so `SaveChangesAsync`
            // writes an update, or an insert for a new row.
            row.CopyFrom(profile);
            await context.SaveChangesAsync();

            // Reached only after `SaveChangesAsync` succeeds, so a failed save leaves
            // `CompanySettings` alone.
            CompanySettings.Invalidate();
            // The saved row becomes the new reference, and `profile` is re-cloned from it.
            // `IsModified` then turns false and Undo is disabled.
            saved = row;
            profile = saved.Clone();
            ToastService.ShowToast(new ToastOptions
            {
                Text = "Company details saved.",
                RenderStyle = ToastRenderStyle.Success,
                ShowCloseButton = true
            });
        }
        catch (Exception ex)
        {
            // Shows the innermost exception's message. `saved` and `profile` are left as they
            // were, so the user's edits stay in the form and the save can be retried.
            ToastService.ShowToast(new ToastOptions
            {
                Text = "Error saving company details: " + ex.GetBaseException().Message,
                RenderStyle = ToastRenderStyle.Danger,
                ShowCloseButton = true
            });
        }
    }

    /// <summary>
    /// Maps between the stored `PrinterName`, where empty means the default printer, and the text
    /// in the combo box. An empty or whitespace name displays as "Default printer". On set, a blank
    /// value or the label itself becomes an empty string, so " default PRINTER " stores "". Any
    /// other text is trimmed, so " Office 2F " stores "Office 2F".
    /// </summary>
    private string PrinterText
    {
        get => string.IsNullOrWhiteSpace(profile.PrinterName) ? DefaultPrinterLabel : profile.PrinterName;
        set => profile.PrinterName = string.IsNullOrWhiteSpace(value)
            || string.Equals(value.Trim(), DefaultPrinterLabel, StringComparison.OrdinalIgnoreCase)
                ? string.Empty
                : value.Trim();
    }

    /// <summary>
    /// `InstalledPrinters` is synchronous and is pushed to a worker thread with `Task.Run`. The
    /// list is rebuilt with the default label first and the installed printers after it.
    /// </summary>
    private async Task LoadPrintersAsync()
    {
        var printers = await Task.Run(() => DirectPrint.InstalledPrinters());
        printersFound = printers.Count;
        printerChoices = new List<string> { DefaultPrinterLabel };
        printerChoices.AddRange(printers);
    }

    /// <summary>
    /// Uses the current, possibly unsaved `profile.PrinterName`, where an empty string means the
    /// default printer. The `finally` re-enables the button even when `RunAsync` throws.
    /// </summary>
    private async Task TestPrintAsync()
    {
        testing = true;
        try
        {
            await Flow.RunAsync(PrintJob.TestPage, profile.PrinterName, "the test page");
        }
        finally
        {
            testing = false;
        }
    }

    /// <summary>
    /// Discards the edits only; the database is not touched.
    /// </summary>
    private void Reset()
    {
        profile = saved.Clone();
    }

    /// <summary>
    /// Recomputed on every render by serialising both objects, so a change to any serialised
    /// property counts. Typing a character and deleting it gives equal JSON again. Likewise, typing
    /// "Default printer" stores "" through `PrinterText`, which matches a saved empty name.
    /// </summary>
    private bool IsModified =>
        JsonSerializer.Serialize(profile) != JsonSerializer.Serialize(saved);

    /// <summary>
    /// Renders the header, then the root div whose id `companySetupRoot` is the one passed to
    /// `formKeyboard.init`. Inside the div it shows a skeleton while loading and the EditForm
    /// afterwards.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageHeader>(0);
        builder.AddComponentParameter(1, "Title", "Company Setup");
        builder.CloseComponent();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "p-3 company-setup");
        builder.AddAttribute(4, "id", "companySetupRoot");
        if (isLoading)
        {
            builder.OpenComponent<Skeleton>(5);
            builder.AddComponentParameter(6, "Kind", Skeleton.SkeletonKind.Form);
            builder.AddComponentParameter(7, "Count", 8);
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<EditForm>(8);
            builder.AddComponentParameter(9, "Model", profile);
            builder.AddComponentParameter(10, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, SaveAsync));
            // The EditContext argument is ignored; the child content is always `RenderForm`, which
            // reads `profile` directly.
            builder.AddComponentParameter(11, "ChildContent", (RenderFragment<EditContext>)(_ => RenderForm));
            builder.CloseComponent();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// `DataAnnotationsValidator` is rendered first so the form is validated on submit. The Save
    /// button submits the form, and the submit reaches `SaveAsync` through `OnValidSubmit`. The
    /// `save-btn` and `reset-btn` classes are the selectors given to the keyboard script.
    /// </summary>
    private void RenderForm(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DataAnnotationsValidator>(0);
        builder.CloseComponent();

        builder.OpenComponent<ValidationSummaryBox>(1);
        builder.AddComponentParameter(2, "Fields", ValidatedFields);
        builder.CloseComponent();

        builder.OpenComponent<DxFormLayout>(3);
        builder.AddComponentParameter(4, "CssClass", "w-100 floating-form");
        builder.AddComponentParameter(5, "CaptionPosition", CaptionPosition.Vertical);
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)RenderGroups);
        builder.CloseComponent();

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "mt-3 d-flex gap-2");

        builder.OpenComponent<DxButton>(9);
        builder.AddComponentParameter(10, "Text", "Save");
        builder.AddComponentParameter(11, "CssClass", "save-btn");
        builder.AddComponentParameter(12, "SubmitFormOnClick", true);
        builder.AddComponentParameter(13, "RenderStyle", ButtonRenderStyle.Primary);
        builder.AddComponentParameter(14, "title", "Save (Ctrl+S)");
        builder.CloseComponent();

        builder.OpenComponent<DxButton>(15);
        builder.AddComponentParameter(16, "Text", "Undo");
        builder.AddComponentParameter(17, "CssClass", "reset-btn");
        builder.AddComponentParameter(18, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, Reset));
        // Undo is enabled only while the edits differ from `saved`.
        builder.AddComponentParameter(19, "Enabled", IsModified);
        builder.AddComponentParameter(20, "RenderStyle", ButtonRenderStyle.Secondary);
        builder.AddComponentParameter(21, "title", FormButtons.TipFor(true, IsModified, null));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Each group goes through `Group`, which opens its own region, so every Render* method numbers
    /// its items from 0.
    /// </summary>
    private void RenderGroups(RenderTreeBuilder builder)
    {
        Group(builder, 0, "Letterhead", RenderLetterhead);
        Group(builder, 1, "GST Registration", RenderGstRegistration);
        Group(builder, 2, "Bank Account", RenderBankAccount);
        Group(builder, 3, "Default Taxation", RenderTaxation);
        Group(builder, 4, "Printing", RenderPrinting);
    }

    /// <summary>
    /// The Name input is the only one here with the `required-field` class and a validation
    /// message. Phone and Email are delegated to `PartyContactFields`, each bound by a value, a
    /// change callback and an expression.
    /// </summary>
    private void RenderLetterhead(RenderTreeBuilder builder)
    {
        Item(builder, 0, "Trade Name", 6, TextInput("companyNameInput", "#name printed on every document",
            profile.Name, v => profile.Name = v, () => profile.Name, "required-field", true));
        Item(builder, 1, "Tagline", 6, TextInput("companyTaglineInput", "#e.g. INTERIOR & EXTERIOR & CONSTRUCTION",
            profile.Tagline, v => profile.Tagline = v, () => profile.Tagline));
        Item(builder, 2, "Address Line 1", 6, TextInput("companyAddress1Input", "#building and street",
            profile.AddressLine1, v => profile.AddressLine1 = v, () => profile.AddressLine1));
        Item(builder, 3, "Address Line 2", 6, TextInput("companyAddress2Input", "#area",
            profile.AddressLine2, v => profile.AddressLine2 = v, () => profile.AddressLine2));
        Item(builder, 4, "City / PIN", 4, TextInput("companyCityInput", "#city and PIN",
            profile.City, v => profile.City = v, () => profile.City));

        builder.OpenComponent<PartyContactFields>(5);
        builder.AddComponentParameter(6, "IdPrefix", "company");
        builder.AddComponentParameter(7, "Order", "Phone,Email");
        builder.AddComponentParameter(8, "PhoneColSpan", 4);
        builder.AddComponentParameter(9, "EmailColSpan", 4);
        builder.AddComponentParameter(10, "EmailNullText", "#printed on documents");
        builder.AddComponentParameter(11, "Phone", profile.Phone);
        builder.AddComponentParameter(12, "PhoneChanged", EventCallback.Factory.Create<string>(this, v => profile.Phone = v));
        builder.AddComponentParameter(13, "PhoneExpression", (Expression<Func<string>>)(() => profile.Phone));
        builder.AddComponentParameter(14, "Email", profile.Email);
        builder.AddComponentParameter(15, "EmailChanged", EventCallback.Factory.Create<string>(this, v => profile.Email = v));
        builder.AddComponentParameter(16, "EmailExpression", (Expression<Func<string>>)(() => profile.Email));
        builder.CloseComponent();
    }

    private void RenderGstRegistration(RenderTreeBuilder builder)
    {
        // A null caption with a span of 12 puts the checkbox alone on a full-width row with no
        // caption.
        Item(builder, 0, null, 12, content =>
        {
            content.OpenComponent<DxCheckBox<bool>>(0);
            content.AddComponentParameter(1, "CssClass", "gst-registered-check");
            content.AddComponentParameter(2, "Alignment", CheckBoxContentAlignment.Right);
            content.AddComponentParameter(3, "Checked", profile.IsGstRegistered);
            content.AddComponentParameter(4, "CheckedChanged", EventCallback.Factory.Create<bool>(this, v => profile.IsGstRegistered = v));
            content.AddComponentParameter(5, "CheckedExpression", (Expression<Func<bool>>)(() => profile.IsGstRegistered));
            content.AddComponentParameter(6, "ChildContent", (RenderFragment)(label =>
                label.AddContent(0, "Registered under GST - print the GST details on tax invoices")));
            content.CloseComponent();
        });
        // `validate: true` renders a `ValidationMessage` under the GSTIN input.
        Item(builder, 1, "GSTIN", 4, TextInput("companyGstinInput", "#15 characters",
            profile.Gstin, v => profile.Gstin = v, () => profile.Gstin, validate: true));
        Item(builder, 2, "Legal Name", 8, TextInput("companyLegalNameInput", "#as on the registration certificate",
            profile.LegalName, v => profile.LegalName = v, () => profile.LegalName));
        Item(builder, 3, "Constitution", 4, TextInput("companyConstitutionInput", "#e.g. Proprietorship",
            profile.Constitution, v => profile.Constitution = v, () => profile.Constitution));
        Item(builder, 4, "State", 4, TextInput("companyStateInput", null,
            profile.StateName, v => profile.StateName = v, () => profile.StateName));
        Item(builder, 5, "State Code", 4, TextInput("companyStateCodeInput", "#e.g. 33",
            profile.StateCode, v => profile.StateCode = v, () => profile.StateCode));
        Item(builder, 6, "Registered On", 4, content =>
        {
            content.OpenComponent<AppDateEdit<DateTime?>>(0);
            content.AddComponentParameter(1, "InputId", "companyGstDateInput");
            content.AddComponentParameter(2, "NullText", "#not set");
            content.AddComponentParameter(3, "Date", profile.GstRegistrationDate);
            content.AddComponentParameter(4, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, v => profile.GstRegistrationDate = v));
            content.AddComponentParameter(5, "DateExpression", (Expression<Func<DateTime?>>)(() => profile.GstRegistrationDate));
            content.CloseComponent();
        });
        Item(builder, 7, "Registration Type", 4, TextInput("companyGstTypeInput", "#e.g. Regular",
            profile.GstRegistrationType, v => profile.GstRegistrationType = v, () => profile.GstRegistrationType));
        // A two-row memo, used here instead of `TextInput`; it is bound to
        // `PrincipalPlaceOfBusiness` in the same value, callback and expression way.
        Item(builder, 8, "Principal Place of Business", 12, content =>
        {
            content.OpenComponent<DxMemo>(0);
            content.AddComponentParameter(1, "InputId", "companyPlaceInput");
            content.AddComponentParameter(2, "Rows", 2);
            content.AddComponentParameter(3, "Text", profile.PrincipalPlaceOfBusiness);
            content.AddComponentParameter(4, "TextChanged", EventCallback.Factory.Create<string>(this, v => profile.PrincipalPlaceOfBusiness = v));
            content.AddComponentParameter(5, "TextExpression", (Expression<Func<string>>)(() => profile.PrincipalPlaceOfBusiness));
            content.CloseComponent();
        });
    }

    private void RenderBankAccount(RenderTreeBuilder builder)
    {
        Item(builder, 0, "Account Holder", 6, TextInput("companyBankHolderInput", "#as on the account",
            profile.BankAccountName, v => profile.BankAccountName = v, () => profile.BankAccountName));
        Item(builder, 1, "Bank", 6, TextInput("companyBankNameInput", "#bank name",
            profile.BankName, v => profile.BankName = v, () => profile.BankName));
        Item(builder, 2, "Branch", 4, TextInput("companyBankBranchInput", null,
            profile.BankBranch, v => profile.BankBranch = v, () => profile.BankBranch));
        Item(builder, 3, "Account No", 4, TextInput("companyBankAccountInput", null,
            profile.BankAccountNumber, v => profile.BankAccountNumber = v, () => profile.BankAccountNumber));
        Item(builder, 4, "IFSC Code", 4, TextInput("companyBankIfscInput", null,
            profile.BankIfsc, v => profile.BankIfsc = v, () => profile.BankIfsc));
        Item(builder, 5, "UPI ID", 6, TextInput("companyUpiInput", null,
            profile.UpiId, v => profile.UpiId = v, () => profile.UpiId));
    }

    /// <summary>
    /// Each rate uses `PercentInput`, which limits the value to 0–100.
    /// </summary>
    private void RenderTaxation(RenderTreeBuilder builder)
    {
        Item(builder, 0, "CGST %", 4, PercentInput("companyCgstInput",
            profile.DefaultCgstPercent, v => profile.DefaultCgstPercent = v, () => profile.DefaultCgstPercent));
        Item(builder, 1, "SGST %", 4, PercentInput("companySgstInput",
            profile.DefaultSgstPercent, v => profile.DefaultSgstPercent = v, () => profile.DefaultSgstPercent));
        Item(builder, 2, "IGST % (inter-state)", 4, PercentInput("companyIgstInput",
            profile.DefaultIgstPercent, v => profile.DefaultIgstPercent = v, () => profile.DefaultIgstPercent));
        Item(builder, 3, null, 12, content =>
        {
            content.OpenElement(0, "div");
            content.AddAttribute(1, "class", "text-muted small");
            content.AddContent(2, "Total GST on a local supply: ");
            // Only CGST plus SGST is summed, since IGST is the inter-state rate. With "0.##", 9
            // and 9 show as "18", and 2.5 and 2.5 show as "5".
            content.AddContent(3, (profile.DefaultCgstPercent + profile.DefaultSgstPercent).ToString("0.##"));
            content.AddContent(4, "% (CGST + SGST). New invoices and purchase bills start with these rates.");
            content.CloseElement();
        });
    }

    private void RenderPrinting(RenderTreeBuilder builder)
    {
        Item(builder, 0, "Printer for direct printing", 6, content =>
        {
            // `AllowUserInput` lets a name that is not in the list be typed. The text goes through
            // `PrinterText` rather than straight to `PrinterName`, so the label and blank text are
            // normalised.
            content.OpenComponent<DxComboBox<string, string>>(0);
            content.AddComponentParameter(1, "Data", (IEnumerable<string>)printerChoices);
            content.AddComponentParameter(2, "AllowUserInput", true);
            content.AddComponentParameter(3, "InputId", "companyPrinterInput");
            content.AddComponentParameter(4, "SearchMode", ListSearchMode.AutoSearch);
            content.AddComponentParameter(5, "SearchFilterCondition", ListSearchFilterCondition.StartsWith);
            content.AddComponentParameter(6, "NullText", "#Default printer");
            content.AddComponentParameter(7, "Text", PrinterText);
            content.AddComponentParameter(8, "TextChanged", EventCallback.Factory.Create<string>(this, v => PrinterText = v));
            content.AddComponentParameter(9, "TextExpression", (Expression<Func<string>>)(() => PrinterText));
            content.CloseComponent();
        });
        Item(builder, 1, NoCaption, 3, content =>
        {
            content.OpenComponent<DxButton>(0);
            content.AddComponentParameter(1, "Text", "Test print");
            content.AddComponentParameter(2, "CssClass", "test-print-btn");
            content.AddComponentParameter(3, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, TestPrintAsync));
            content.AddComponentParameter(4, "Enabled", !testing);
            content.AddComponentParameter(5, "RenderStyle", ButtonRenderStyle.Secondary);
            content.AddComponentParameter(6, "RenderStyleMode", ButtonRenderStyleMode.Outline);
            content.AddComponentParameter(7, "title", "Prints a small test page to the printer chosen here - or, if that fails, saves it as a PDF to your Downloads");
            content.CloseComponent();
        });
        Item(builder, 2, null, 12, content =>
        {
            content.OpenElement(0, "div");
            content.AddAttribute(1, "class", "form-text printer-hint");
            content.AddAttribute(2, "id", "printerHint");
            content.AddContent(3, "Printers installed for all users are shown; the server's service cannot see printers connected only for one Windows user. ");
            // With 1 printer this reads "1 printer found.", with 3 it reads "3 printers found.",
            // and with 0 it shows the no-printers sentence instead.
            content.AddContent(4, printersFound != 0
                ? $"{printersFound} printer{(printersFound == 1 ? string.Empty : "s")} found."
                : "No printers were found on the server computer.");
            content.CloseElement();
        });
        Item(builder, 3, null, 12, content =>
        {
            content.OpenComponent<DxCheckBox<bool>>(0);
            content.AddComponentParameter(1, "CssClass", "ask-print-check");
            content.AddComponentParameter(2, "LabelPosition", LabelPosition.Right);
            content.AddComponentParameter(3, "Checked", profile.AskToPrintAfterSave);
            content.AddComponentParameter(4, "CheckedChanged", EventCallback.Factory.Create<bool>(this, v => profile.AskToPrintAfterSave = v));
            content.AddComponentParameter(5, "CheckedExpression", (Expression<Func<bool>>)(() => profile.AskToPrintAfterSave));
            content.AddComponentParameter(6, "ChildContent", (RenderFragment)(label =>
                label.AddContent(0, "Ask to print after saving a new proposal, invoice, receipt or sale bill")));
            content.CloseComponent();
        });
    }

    /// <summary>
    /// The region gives the group its own sequence space, so the caller supplies only the outer
    /// sequence. Every group spans the full 12 columns.
    /// </summary>
    private static void Group(RenderTreeBuilder builder, int sequence, string caption, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<DxFormLayoutGroup>(0);
        builder.AddComponentParameter(1, "Caption", caption);
        builder.AddComponentParameter(2, "ColSpanMd", 12);
        builder.AddComponentParameter(3, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// A null caption leaves the `Caption` parameter unset. The plain fragment is wrapped as
    /// `RenderFragment&lt;object&gt;`, and the item's context is ignored.
    /// </summary>
    private static void Item(RenderTreeBuilder builder, int sequence, string? caption, int colSpan, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<DxFormLayoutItem>(0);
        if (caption != null)
            builder.AddComponentParameter(1, "Caption", caption);
        builder.AddComponentParameter(2, "ColSpanMd", colSpan);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment<object>)(_ => content));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// The returned fragment closes over `value` as it was when `TextInput` was called. Because the
    /// Render* methods run on every render, each render passes the current value. Validation takes
    /// sequences 7 and 8.
    /// </summary>
    private RenderFragment TextInput(string inputId, string? nullText, string? value, Action<string> setter,
        Expression<Func<string>> field, string? cssClass = null, bool validate = false) => builder =>
    {
        builder.OpenComponent<DxTextBox>(0);
        builder.AddComponentParameter(1, "InputId", inputId);
        if (cssClass != null)
            builder.AddComponentParameter(2, "CssClass", cssClass);
        if (nullText != null)
            builder.AddComponentParameter(3, "NullText", nullText);
        builder.AddComponentParameter(4, "Text", value);
        builder.AddComponentParameter(5, "TextChanged", EventCallback.Factory.Create<string>(this, setter));
        builder.AddComponentParameter(6, "TextExpression", field);
        builder.CloseComponent();
        if (validate)
            Validation(builder, 7, field);
    };

    /// <summary>
    /// Every percent input also renders its validation message, which takes sequences 10 and 11.
    /// </summary>
    private RenderFragment PercentInput(string inputId, decimal value, Action<decimal> setter,
        Expression<Func<decimal>> field) => builder =>
    {
        builder.OpenComponent<DxSpinEdit<decimal>>(0);
        builder.AddComponentParameter(1, "MinValue", 0m);
        builder.AddComponentParameter(2, "MaxValue", 100m);
        builder.AddComponentParameter(3, "DisplayFormat", "N2");
        builder.AddComponentParameter(4, "ShowSpinButtons", false);
        builder.AddComponentParameter(5, "InputId", inputId);
        builder.AddComponentParameter(6, "CssClass", "amount-field");
        builder.AddComponentParameter(7, "Value", value);
        builder.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<decimal>(this, setter));
        builder.AddComponentParameter(9, "ValueExpression", field);
        builder.CloseComponent();
        Validation(builder, 10, field);
    };

    /// <summary>
    /// Uses both `sequence` and `sequence + 1`, so a caller must leave the following number free.
    /// </summary>
    private static void Validation<T>(RenderTreeBuilder builder, int sequence, Expression<Func<T>> field)
    {
        builder.OpenComponent<ValidationMessage<T>>(sequence);
        builder.AddComponentParameter(sequence + 1, "For", field);
        builder.CloseComponent();
    }

    /// <summary>
    /// Selects the `InteractiveNoPrerender` mode from `RenderModes` for this page through the
    /// attribute at the top of the class.
    /// </summary>
    private sealed class PageRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => Best.Core.Components.RenderModes.InteractiveNoPrerender;
    }
}
