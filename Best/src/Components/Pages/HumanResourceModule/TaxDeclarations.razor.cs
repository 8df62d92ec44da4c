/*
 * Serves the entry page for employees' tax-saving declarations. It has a form that edits one
 * TaxDeclaration, a grid of saved declarations, a proof-file picker and a panel that estimates the
 * employee's income tax for the chosen financial year. Picking an employee or a year, loading a
 * record and finishing a save each reload three things from the database: the estimate, the
 * employee's approved benefit total for that year and the monthly TDS the employee carries now. A
 * picked proof is held in memory and written through EmployeeDocumentStore only after the
 * declaration itself has saved, so it can be stored against the saved row. StatusChanged,
 * ValidateBeforeSaveAsync and PrepareForSave together keep the approved amount, approval date and
 * approver in line with the status.
 */
using Best.Controls;
using Best.Core.Components;
using Best.Core.Components.Entry;
using Best.Core.Components.Pages;
using Best.Core.Entry;
using DevExpress.Blazor;
using HumanResource.Data;
using HumanResource.Models;
using HumanResource.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System.Linq.Expressions;

namespace Best.Components.Pages.HumanResourceModule;

/// <summary>Tax declarations - the tax-saving investments an employee declares for a financial year, with the proof attached, and an estimate of the income tax (TDS) a month.</summary>
[Authorize(Policy = "PageAccess")]
[Route("/human-resource/tax-declarations")]
[TaxDeclarations.InteractiveNoPrerenderAttribute]
public class TaxDeclarations : HrEntryPage<TaxDeclaration>
{
    protected override string SequenceKey => "TaxDeclaration";
    protected override string SerialPrefix => "TX";
    protected override string EntityLabel => "declaration";

    /// <summary>
    /// The limit is 5 × 1024 × 1024 = 5,242,880 bytes. It is given to the upload control as
    /// MaxBytes and used again as the read limit when the picked file is opened.
    /// </summary>
    private const int MaxProofBytes = 5 * 1024 * 1024;

    private List<Employee> employees = []; // every employee, serial order - the dropdown also keeps a deactivated one the declaration names, so it still reads on an old declaration
    private List<Choice<int>> years = [];  // the financial years asked for, newest first
    private TaxEstimate? estimate;         // the income tax estimate for the employee and year
    private decimal approvedOfYear;        // approved benefit amount on the employee's declarations for the year
    private decimal currentTds;            // the TDS a month the employee carries now, on the payroll's own employee record - the estimate is put forward against it
    private byte[]? pendingFileBytes;      // the proof picked, attached once the declaration is saved
    /// <summary>
    /// Set and cleared together with pendingFileBytes. It is also part of Fingerprint, so picking a
    /// file alone changes the record's fingerprint.
    /// </summary>
    private string? pendingFileName;

    /// <summary>
    /// Pairs an entity property name with the CSS selector of its input, for EntryScreen. Only
    /// these two inputs carry the required-field class and a ValidationMessage.
    /// </summary>
    private static readonly (string, string)[] ValidatedFields =
    [
        (nameof(TaxDeclaration.Description), "#taxDescriptionInput"),
        (nameof(TaxDeclaration.DeclaredAmount), "#taxDeclaredInput")
    ];

    /// <summary>
    /// When the page is disabled, only the not-found content renders. Otherwise a single
    /// EntryScreen receives the page itself as IEntryScreen, plus three render fragments: the form
    /// fields, the section under the form and the grid columns.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Disabled)
        {
            builder.OpenComponent<NotFoundContent>(0);
            builder.CloseComponent();
            return;
        }

        // The sequence numbers are fixed per call site, so the renderer can match each frame with
        // the same frame in the previous render when it diffs.
        builder.OpenComponent<EntryScreen>(1);
        builder.AddComponentParameter(2, "Title", "Tax Declarations");
        builder.AddComponentParameter(3, "Page", (IEntryScreen)this);
        builder.AddComponentParameter(4, "ValidatedFields", ValidatedFields);
        builder.AddComponentParameter(5, "FormInsidePane", true);
        builder.AddAttribute(6, "Fields", (RenderFragment)BuildHeader);
        builder.AddAttribute(7, "AfterForm", (RenderFragment)BuildAfterForm);
        builder.AddAttribute(8, "Columns", (RenderFragment)BuildColumns);
        builder.CloseComponent();
    }

    /// <summary>
    /// Lays out every field of Entity in one DxFormLayout. Each editor gets the current value, a
    /// change callback that writes the property back and an expression naming it. The employee and
    /// year editors also reload the estimate, and the status editor also runs StatusChanged.
    /// </summary>
    private void BuildHeader(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxFormLayout>(0);
        builder.AddComponentParameter(1, "CssClass", "w-100 floating-form");
        builder.AddComponentParameter(2, "CaptionPosition", CaptionPosition.Vertical);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(__builder =>
        {
            __builder.OpenComponent<DxFormLayoutItem>(0);
            __builder.AddComponentParameter(1, "Caption", "Declaration No");
            __builder.AddComponentParameter(2, "ColSpanMd", 2);
            __builder.AddAttribute(3, "ChildContent", (RenderFragment<object>)(_ => __b =>
            {
                __b.OpenComponent<DxTextBox>(0);
                __b.AddComponentParameter(1, "InputId", SerialInputId);
                __b.AddComponentParameter(2, "NullText", "#auto on save");
                __b.AddComponentParameter(3, "Text", Entity.SerialNumber);
                __b.AddComponentParameter(4, "TextChanged", EventCallback.Factory.Create<string>(this, __value => Entity.SerialNumber = __value));
                __b.AddComponentParameter(5, "TextExpression", (Expression<Func<string>>)(() => Entity.SerialNumber));
                __b.CloseComponent();
            }));
            __builder.CloseComponent();

            __builder.OpenComponent<DxFormLayoutItem>(0);
            __builder.AddComponentParameter(1, "Caption", "Employee");
            __builder.AddComponentParameter(2, "ColSpanMd", 5);
            __builder.AddAttribute(3, "ChildContent", (RenderFragment<object>)(_ => __b =>
            {
                __b.OpenComponent<LookupComboBox<Employee>>(0);
                // EmployeeChoices is evaluated again on each render, so a deactivated employee is
                // listed only while the open declaration names it.
                __b.AddComponentParameter(1, "Data", EmployeeChoices);
                __b.AddComponentParameter(2, "InputId", "taxEmployeeInput");
                __b.AddComponentParameter(3, "NullText", "#pick the employee");
                __b.AddComponentParameter(4, "ItemLabel", "employee");
                __b.AddComponentParameter(5, "ValidationEnabled", false);
                __b.AddComponentParameter(6, "Value", Entity.EmployeeId);
                __b.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<int>(this, async __value =>
                {
                    // The id is written before the reload because LoadEstimateAsync reads
                    // Entity.EmployeeId.
                    Entity.EmployeeId = __value;
                    await LoadEstimateAsync(); // the tax depends on the employee's pay
                }));
                __b.AddComponentParameter(8, "ValueExpression", (Expression<Func<int>>)(() => Entity.EmployeeId));
                __b.CloseComponent();
            }));
            __builder.CloseComponent();

            __builder.OpenComponent<DxFormLayoutItem>(0);
            __builder.AddComponentParameter(1, "Caption", "Financial year");
            __builder.AddComponentParameter(2, "ColSpanMd", 2);
            __builder.AddAttribute(3, "ChildContent", (RenderFragment<object>)(_ => __b =>
            {
                __b.OpenComponent<DxComboBox<Choice<int>, int>>(0);
                // years holds four entries, from the next financial year back to two years before
                // the current one; OnLoadedAsync builds them.
                __b.AddComponentParameter(1, "Data", years);
                __b.AddComponentParameter(2, "TextFieldName", nameof(Choice<int>.Text));
                __b.AddComponentParameter(3, "ValueFieldName", nameof(Choice<int>.Value));
                __b.AddComponentParameter(4, "InputId", "taxYearInput");
                __b.AddComponentParameter(5, "ValidationEnabled", false);
                __b.AddComponentParameter(6, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Auto);
                __b.AddComponentParameter(7, "SearchMode", ListSearchMode.AutoSearch);
                __b.AddComponentParameter(8, "SearchFilterCondition", ListSearchFilterCondition.Contains);
                __b.AddComponentParameter(9, "Value", Entity.FinancialYear);
                __b.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create<int>(this, async __value =>
                {
                    // The year is written first for the same reason: LoadEstimateAsync filters the
                    // approved sum by Entity.FinancialYear.
                    Entity.FinancialYear = __value;
                    await LoadEstimateAsync(); // the declared and the approved amounts are both of the year
                }));
                __b.AddComponentParameter(11, "ValueExpression", (Expression<Func<int>>)(() => Entity.FinancialYear));
                __b.CloseComponent();
            }));
            __builder.CloseComponent();

            __builder.OpenComponent<DxFormLayoutItem>(0);
            __builder.AddComponentParameter(1, "Caption", "Status");
            __builder.AddComponentParameter(2, "ColSpanMd", 3);
            __builder.AddAttribute(3, "ChildContent", (RenderFragment<object>)(_ => __b =>
            {
                __b.OpenComponent<EnumComboBox<TaxDeclarationStatus>>(0);
                __b.AddComponentParameter(1, "InputId", "taxStatusInput");
                __b.AddComponentParameter(2, "ValidationEnabled", false);
                __b.AddComponentParameter(3, "Value", Entity.Status);
                __b.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<TaxDeclarationStatus>(this, __value =>
                {
                    Entity.Status = __value;
                    // Runs after the new status is stored so that the approved amount is filled or
                    // cleared against that new status.
                    StatusChanged();
                }));
                __b.AddComponentParameter(5, "ValueExpression", (Expression<Func<TaxDeclarationStatus>>)(() => Entity.Status));
                __b.CloseComponent();
            }));
            __builder.CloseComponent();

            __builder.OpenComponent<DxFormLayoutItem>(0);
            __builder.AddComponentParameter(1, "Caption", "Claimed under");
            __builder.AddComponentParameter(2, "ColSpanMd", 4);
            __builder.AddAttribute(3, "ChildContent", (RenderFragment<object>)(_ => __b =>
            {
                __b.OpenComponent<DxComboBox<Choice<TaxBenefitSection>, TaxBenefitSection>>(0);
                // sections is static and holds one entry for every TaxBenefitSection value,
                // labelled by TaxEstimator.Label.
                __b.AddComponentParameter(1, "Data", sections);
                __b.AddComponentParameter(2, "TextFieldName", nameof(Choice<TaxBenefitSection>.Text));
                __b.AddComponentParameter(3, "ValueFieldName", nameof(Choice<TaxBenefitSection>.Value));
                __b.AddComponentParameter(4, "InputId", "taxSectionInput");
                __b.AddComponentParameter(5, "ValidationEnabled", false);
                __b.AddComponentParameter(6, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Auto);
                __b.AddComponentParameter(7, "FilteringMode", DataGridFilteringMode.Contains);
                __b.AddComponentParameter(8, "Value", Entity.Section);
                __b.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<TaxBenefitSection>(this, __value => Entity.Section = __value));
                __b.AddComponentParameter(10, "ValueExpression", (Expression<Func<TaxBenefitSection>>)(() => Entity.Section));
                __b.CloseComponent();
            }));
            __builder.CloseComponent();

            __builder.OpenComponent<DxFormLayoutItem>(0);
            __builder.AddComponentParameter(1, "Caption", "Description");
            __builder.AddComponentParameter(2, "ColSpanMd", 8);
            __builder.AddAttribute(3, "ChildContent", (RenderFragment<object>)(_ => __b =>
            {
                __b.OpenComponent<DxTextBox>(0);
                __b.AddComponentParameter(1, "InputId", "taxDescriptionInput");
                __b.AddComponentParameter(2, "CssClass", "required-field");
                __b.AddComponentParameter(3, "NullText", "#what it is - the policy, the landlord, the lender");
                __b.AddComponentParameter(4, "Text", Entity.Description);
                __b.AddComponentParameter(5, "TextChanged", EventCallback.Factory.Create<string>(this, __value => Entity.Description = __value));
                __b.AddComponentParameter(6, "TextExpression", (Expression<Func<string>>)(() => Entity.Description));
                __b.CloseComponent();
                __b.AddMarkupContent(7, "\r\n                    ");
                __b.OpenComponent<ValidationMessage<string>>(8);
                __b.AddComponentParameter(9, "For", (Expression<Func<string>>)(() => Entity.Description));
                __b.CloseComponent();
            }));
            __builder.CloseComponent();

            __builder.OpenComponent<DxFormLayoutItem>(0);
            __builder.AddComponentParameter(1, "Caption", "Declared amount (the year)");
            __builder.AddComponentParameter(2, "ColSpanMd", 3);
            __builder.AddAttribute(3, "ChildContent", (RenderFragment<object>)(_ => __b =>
            {
                __b.OpenComponent<DxSpinEdit<decimal>>(0);
                __b.AddComponentParameter(1, "MinValue", 0m);
                // The box allows 0 up to 9,999,999,999,999, so a negative declared amount cannot
                // be typed here.
                __b.AddComponentParameter(2, "MaxValue", 9999999999999m);
                __b.AddComponentParameter(3, "DisplayFormat", "N2");
                __b.AddComponentParameter(4, "ShowSpinButtons", false);
                __b.AddComponentParameter(5, "InputId", "taxDeclaredInput");
                __b.AddComponentParameter(6, "CssClass", "required-field amount-field");
                __b.AddComponentParameter(7, "Value", Entity.DeclaredAmount);
                __b.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<decimal>(this, __value => Entity.DeclaredAmount = __value));
                __b.AddComponentParameter(9, "ValueExpression", (Expression<Func<decimal>>)(() => Entity.DeclaredAmount));
                __b.CloseComponent();
                __b.AddMarkupContent(10, "\r\n                    ");
                __b.OpenComponent<ValidationMessage<decimal>>(11);
                __b.AddComponentParameter(12, "For", (Expression<Func<decimal>>)(() => Entity.DeclaredAmount));
                __b.CloseComponent();
            }));
            __builder.CloseComponent();

            __builder.OpenComponent<DxFormLayoutItem>(0);
            __builder.AddComponentParameter(1, "Caption", "Approved amount");
            __builder.AddComponentParameter(2, "ColSpanMd", 3);
            __builder.AddAttribute(3, "ChildContent", (RenderFragment<object>)(_ => __b =>
            {
                __b.OpenComponent<DxSpinEdit<decimal>>(0);
                __b.AddComponentParameter(1, "MinValue", 0m);
                __b.AddComponentParameter(2, "MaxValue", 9999999999999m);
                __b.AddComponentParameter(3, "DisplayFormat", "N2");
                __b.AddComponentParameter(4, "ShowSpinButtons", false);
                __b.AddComponentParameter(5, "InputId", "taxApprovedInput");
                __b.AddComponentParameter(6, "CssClass", "amount-field");
                // This box is not marked required. StatusChanged fills it when a declaration is
                // approved with zero here, and validation checks it only for the Approved status.
                __b.AddComponentParameter(7, "Value", Entity.ApprovedAmount);
                __b.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<decimal>(this, __value => Entity.ApprovedAmount = __value));
                __b.AddComponentParameter(9, "ValueExpression", (Expression<Func<decimal>>)(() => Entity.ApprovedAmount));
                __b.CloseComponent();
            }));
            __builder.CloseComponent();

            __builder.OpenComponent<DxFormLayoutItem>(0);
            __builder.AddComponentParameter(1, "Caption", "Remarks");
            __builder.AddComponentParameter(2, "ColSpanMd", 6);
            __builder.AddAttribute(3, "ChildContent", (RenderFragment<object>)(_ => __b =>
            {
                __b.OpenComponent<DxTextBox>(0);
                __b.AddComponentParameter(1, "InputId", "taxRemarksInput");
                __b.AddComponentParameter(2, "NullText", "#what was checked, why a part was not allowed - optional");
                __b.AddComponentParameter(3, "Text", Entity.Remarks);
                __b.AddComponentParameter(4, "TextChanged", EventCallback.Factory.Create<string>(this, __value => Entity.Remarks = __value));
                __b.AddComponentParameter(5, "TextExpression", (Expression<Func<string>>)(() => Entity.Remarks));
                __b.CloseComponent();
            }));
            __builder.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders the proof picker and, under it, the estimate panel with its button for pushing the
    /// suggested TDS onto the employee.
    /// </summary>
    private void BuildAfterForm(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SingleFileAttach>(0);
        builder.AddComponentParameter(1, "Label", "Proof");
        builder.AddComponentParameter(2, "CssClass", "mt-3 tax-proof-upload");
        builder.AddComponentParameter(3, "InputCssClass", "tax-proof-file");
        builder.AddComponentParameter(4, "AllowedExtensions", AllowedExtensions);
        builder.AddComponentParameter(5, "MaxBytes", MaxProofBytes);
        builder.AddComponentParameter(6, "FilesUploading", EventCallback.Factory.Create<FilesUploadingEventArgs>(this, OnFilesUploadingAsync));
        builder.AddComponentParameter(7, "PendingFileName", pendingFileName);
        // The file waits in memory until the save; the button word shown follows IsEditing.
        builder.AddComponentParameter(8, "PendingText", "Will be attached on " + (IsEditing ? "Update" : "Save"));
        // The current proof name is shown only when the entity reports a proof. ProofUrl also
        // gives null for a row that has no Id yet, so an unsaved row gets no link.
        builder.AddComponentParameter(9, "CurrentFileName", Entity.HasProof ? Entity.ProofFileName : null);
        builder.AddComponentParameter(10, "CurrentFileUrl", ProofUrl(Entity));
        builder.CloseComponent();

        // The panel needs both a loaded estimate and a picked employee. LoadEstimateAsync sets
        // estimate to null when no employee is picked, which hides the panel.
        if (estimate != null && Entity.EmployeeId > 0)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "pos-totals mt-3");
            builder.AddAttribute(2, "id", "taxEstimate");

            builder.OpenElement(3, "div");
            builder.OpenElement(4, "strong");
            builder.AddContent(5, "Income tax estimate for " + estimate.YearLabel + " - " + estimate.Regime + " regime");
            builder.CloseElement();
            builder.OpenElement(6, "span");
            builder.AddAttribute(7, "class", "text-muted small");
            // The rate year shown is fixed text; it is not read from the estimate.
            builder.AddContent(8, "rates of 2025-26");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(9, "\r\n                    ");

            builder.OpenElement(10, "div");
            builder.AddMarkupContent(11, "<span>Pay for the year (from the pay rate)</span>");
            builder.OpenElement(12, "span");
            builder.AddContent(13, estimate.AnnualPay.ToString("N2"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(14, "\r\n                    ");

            builder.OpenElement(15, "div");
            builder.AddMarkupContent(16, "<span>Standard deduction</span>");
            builder.OpenElement(17, "span");
            builder.AddContent(18, estimate.StandardDeduction.ToString("N2"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(19, "\r\n                    ");

            builder.OpenElement(20, "div");
            builder.OpenElement(21, "span");
            // The label gains a note under the new regime. The amount shown is approvedOfYear,
            // which is queried apart from the estimate.
            builder.AddContent(22, "Approved tax benefits" + (estimate.Regime == TaxRegime.New ? " (not counted in the new regime)" : null));
            builder.CloseElement();
            builder.OpenElement(23, "span");
            builder.AddContent(24, approvedOfYear.ToString("N2"));
            builder.CloseElement();
            builder.CloseElement();

            // The gap row appears only when declared benefits exceed the approved total. For
            // example, 150,000 declared against 100,000 approved shows 50,000.
            if (estimate.DeclaredBenefits > approvedOfYear)
            {
                builder.OpenElement(25, "div");
                builder.AddAttribute(26, "class", "text-muted");
                builder.AddMarkupContent(27, "<span>Declared, not yet approved</span>");
                builder.OpenElement(28, "span");
                builder.AddContent(29, (estimate.DeclaredBenefits - approvedOfYear).ToString("N2"));
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(30, "div");
            builder.AddMarkupContent(31, "<span>Taxable income</span>");
            builder.OpenElement(32, "span");
            builder.AddContent(33, estimate.TaxableIncome.ToString("N2"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(34, "\r\n                    ");

            builder.OpenElement(35, "div");
            builder.OpenElement(36, "span");
            builder.AddContent(37, "Tax " + estimate.Tax.ToString("N2") + " + cess " + estimate.Cess.ToString("N2"));
            builder.CloseElement();
            builder.OpenElement(38, "span");
            builder.AddContent(39, estimate.TotalTax.ToString("N2"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(40, "\r\n                    ");

            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "pos-totals-total");
            builder.AddMarkupContent(43, "<span>Suggested TDS a month</span>");
            builder.OpenElement(44, "span");
            builder.AddContent(45, estimate.MonthlyTds.ToString("N2"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(46, "\r\n                    ");

            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "class", "mt-1");
            builder.OpenElement(49, "span");
            builder.AddAttribute(50, "class", "text-muted small");
            // currentTds comes from the employee record, not from the estimate, so the two figures
            // can be compared side by side.
            builder.AddContent(51, "Taken from pay now: " + currentTds.ToString("N2") + " a month. An estimate only - no surcharge or other income; check with your auditor.");
            builder.CloseElement();
            builder.AddMarkupContent(52, "\r\n                        ");
            builder.OpenComponent<DxButton>(53);
            builder.AddComponentParameter(54, "Text", "Use as the monthly TDS");
            builder.AddComponentParameter(55, "Id", "taxUseEstimateBtn");
            builder.AddComponentParameter(56, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, UseEstimateAsync));
            // The button is enabled only when the suggestion differs from the current TDS. Once
            // UseEstimateAsync stores the value and sets currentTds to it, the button turns off
            // until the estimate changes.
            builder.AddComponentParameter(57, "Enabled", estimate.MonthlyTds != currentTds);
            // Keeps the button out of the keyboard tab order.
            builder.AddComponentParameter(58, "tabindex", "-1");
            builder.AddComponentParameter(59, "RenderStyle", ButtonRenderStyle.Secondary);
            builder.AddComponentParameter(60, "RenderStyleMode", ButtonRenderStyleMode.Outline);
            builder.AddComponentParameter(61, "title", "Put this amount on the employee - the payroll takes it from the next run");
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
        }
    }

    /// <summary>
    /// Defines the grid columns. Those without a FieldName show text computed from the row, and
    /// sorting is switched off on them.
    /// </summary>
    private void BuildColumns(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxGridDataColumn>(0);
        builder.AddComponentParameter(1, "VisibleIndex", 0);
        builder.AddComponentParameter(2, "FieldName", nameof(TaxDeclaration.SerialNumber));
        builder.AddComponentParameter(3, "Caption", "Declaration No");
        builder.AddComponentParameter(4, "Width", "125px");
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(5);
        builder.AddComponentParameter(6, "VisibleIndex", 1);
        builder.AddComponentParameter(7, "Caption", "Employee");
        builder.AddComponentParameter(8, "MinWidth", 170);
        builder.AddAttribute(9, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context => __builder =>
        {
            // The row's Employee comes from the Include in Query. The null-conditional leaves the
            // cell blank if it is absent.
            __builder.AddContent(0, ((TaxDeclaration)context.DataItem).Employee?.Display);
        }));
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(10);
        builder.AddComponentParameter(11, "VisibleIndex", 2);
        builder.AddComponentParameter(12, "Caption", "Year");
        builder.AddComponentParameter(13, "Width", "85px");
        builder.AddComponentParameter(14, "AllowSort", false);
        builder.AddAttribute(15, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context => __builder =>
        {
            __builder.AddContent(0, ((TaxDeclaration)context.DataItem).YearLabel);
        }));
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(16);
        builder.AddComponentParameter(17, "VisibleIndex", 3);
        builder.AddComponentParameter(18, "Caption", "Claimed under");
        builder.AddComponentParameter(19, "MinWidth", 190);
        builder.AddComponentParameter(20, "AllowSort", false);
        builder.AddAttribute(21, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context => __builder =>
        {
            __builder.AddContent(0, TaxEstimator.Label(((TaxDeclaration)context.DataItem).Section));
        }));
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(22);
        builder.AddComponentParameter(23, "VisibleIndex", 4);
        builder.AddComponentParameter(24, "FieldName", nameof(TaxDeclaration.Description));
        builder.AddComponentParameter(25, "MinWidth", 170);
        builder.CloseComponent();

        builder.OpenComponent<AmountColumn>(26);
        builder.AddComponentParameter(27, "VisibleIndex", 5);
        builder.AddComponentParameter(28, "FieldName", nameof(TaxDeclaration.DeclaredAmount));
        builder.AddComponentParameter(29, "Caption", "Declared");
        builder.AddComponentParameter(30, "Width", "115px");
        builder.CloseComponent();

        builder.OpenComponent<AmountColumn>(31);
        builder.AddComponentParameter(32, "VisibleIndex", 6);
        builder.AddComponentParameter(33, "FieldName", nameof(TaxDeclaration.ApprovedAmount));
        builder.AddComponentParameter(34, "Caption", "Approved");
        builder.AddComponentParameter(35, "Width", "115px");
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(36);
        builder.AddComponentParameter(37, "VisibleIndex", 7);
        builder.AddComponentParameter(38, "Caption", "Status");
        builder.AddComponentParameter(39, "Width", "130px");
        builder.AddComponentParameter(40, "AllowSort", false);
        builder.AddAttribute(41, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context => __builder =>
        {
            var declaration = (TaxDeclaration)context.DataItem;
            __builder.OpenComponent<StatusBadge>(0);
            __builder.AddComponentParameter(1, "Tone", Tone(declaration.Status));
            __builder.AddComponentParameter(2, "Text", TaxEstimator.Label(declaration.Status));
            __builder.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(42);
        builder.AddComponentParameter(43, "VisibleIndex", 8);
        builder.AddComponentParameter(44, "Caption", "Proof");
        builder.AddComponentParameter(45, "Width", "80px");
        builder.AddComponentParameter(46, "AllowSort", false);
        builder.AddAttribute(47, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context => __builder =>
        {
            var declaration = (TaxDeclaration)context.DataItem;
            if (declaration.HasProof)
            {
                __builder.OpenElement(0, "a");
                __builder.AddAttribute(1, "href", ProofUrl(declaration));
                __builder.AddAttribute(2, "target", "_blank");
                __builder.AddAttribute(3, "rel", "noopener");
                // Stops the link click from also reaching the grid row's own click handling.
                __builder.AddEventStopPropagationAttribute(4, "onclick", true);
                __builder.AddContent(5, "View");
                __builder.CloseElement();
            }
        }));
        builder.CloseComponent();

        builder.OpenComponent<AuditColumns>(48);
        builder.CloseComponent();
    }

    /// <summary>
    /// Loads every employee untracked and in serial order, active or not, so the dropdown and
    /// DisplayName can both resolve any id. It then builds the year list around the current
    /// financial year.
    /// </summary>
    protected override async Task OnLoadedAsync(HumanResourceDbContext context)
    {
        employees = await context.Employees.AsNoTracking().OrderBy(e => e.SerialNumber).ToListAsync();

        int currentYear = TaxEstimator.FinancialYearOf(Today);
        // Range(current − 2, 4) reversed gives current + 1, current, current − 1 and current − 2.
        // Each label joins the year to the next year mod 100, padded to two digits. For y = 2030
        // that is 2031 % 100 = 31, giving "2030-31"; a year ending in 99 gets "00".
        years = Enumerable.Range(currentYear - 2, 4).Reverse().Select(y => new Choice<int>(y, $"{y}-{((y + 1) % 100):00}")).ToList();
    }

    private IEnumerable<Employee> EmployeeChoices =>
        employees.Where(e => e.IsActive || e.Id == Entity.EmployeeId); // a deactivated employee is not offered afresh, but a declaration that names one still reads on it

    /// <summary>
    /// Drops any proof picked for the previous record, so it cannot be attached to the one just
    /// loaded. The estimate load is started without await, and the panel updates when
    /// LoadEstimateAsync re-renders at its end.
    /// </summary>
    protected override void OnEntityLoaded()
    {
        pendingFileBytes = null;
        pendingFileName = null;
        _ = LoadEstimateAsync();
    }

    /// <summary>
    /// A new declaration starts in the financial year that holds Today, which is always one of the
    /// entries in years.
    /// </summary>
    protected override TaxDeclaration CreateNew() =>
        new() { FinancialYear = TaxEstimator.FinancialYearOf(Today) };

    /// <summary>
    /// Uses the included Employee's name first, then the name from the loaded employee list, and
    /// falls back to an empty string.
    /// </summary>
    protected override string DisplayName(TaxDeclaration entity) =>
        entity.Employee?.Name ?? employees.FirstOrDefault(e => e.Id == entity.EmployeeId)?.Name ?? string.Empty;

    /// <summary>Loads the income tax estimate for the employee and year, the benefits approved for the year and the TDS the employee carries now.</summary>
    private async Task LoadEstimateAsync()
    {
        // While the page is disabled, all estimate state is left as it is.
        if (Disabled)
        {
            return;
        }

        // An id of zero or below means no employee is picked. Only estimate is cleared here;
        // approvedOfYear and currentTds keep their old values, but the panel that shows them is
        // hidden while estimate is null.
        if (Entity.EmployeeId <= 0)
        {
            estimate = null;
            // StateHasChanged goes through InvokeAsync because this method is also started without
            // await from OnEntityLoaded.
            await InvokeAsync(StateHasChanged);
            return;
        }

        // A context of its own for this load, disposed when the method ends.
        await using var context = await DbFactory.CreateDbContextAsync();
        // The estimate comes first, and the two queries after it reuse the same context. The
        // approved sum is cast to decimal? so that a year with no approved rows gives null and
        // then 0. The TDS read gives 0 when no employee row matches.
        estimate = await TaxEstimator.ForEmployeeAsync(context, Entity.EmployeeId, Entity.FinancialYear);

        // The employee's approved declarations of the same year.
        approvedOfYear = await context.TaxDeclarations.AsNoTracking()
            .Where(d => d.EmployeeId == Entity.EmployeeId && d.FinancialYear == Entity.FinancialYear && d.Status == TaxDeclarationStatus.Approved)
            .SumAsync(d => (decimal?)d.ApprovedAmount) ?? 0;

        // What the employee already gives - this is the payroll's own employee record; the new estimate is put forward against it.
        currentTds = await context.Employees.AsNoTracking()
            .Where(e => e.Id == Entity.EmployeeId)
            .Select(e => e.MonthlyTds)
            .FirstOrDefaultAsync();

        await InvokeAsync(StateHasChanged);
    }

    /// <summary>Writes the estimated monthly TDS on the employee - the payroll takes it from the run it generates next.</summary>
    private async Task UseEstimateAsync()
    {
        // Nothing is written without a loaded estimate and a picked employee.
        if (estimate == null || Entity.EmployeeId <= 0)
        {
            return;
        }

        await using var context = await DbFactory.CreateDbContextAsync();
        // The employee is read tracked, so that SaveChangesAsync writes the changed fields.
        var employee = await context.Employees.FirstOrDefaultAsync(e => e.Id == Entity.EmployeeId);
        if (employee == null)
        {
            // If the employee row is not found, the method returns without a message and without a
            // write.
            return;
        }
        employee.MonthlyTds = estimate.MonthlyTds;
        // The audit fields are stamped alongside the TDS change.
        employee.UpdatedUtc = DateTime.UtcNow;
        employee.UpdatedBy = SignedInUser;
        await context.SaveChangesAsync();
        // currentTds is set to the value just saved so the panel and the button's Enabled state
        // match it on the re-render after this event.
        currentTds = estimate.MonthlyTds;

        // The message names the employee and the new amount formatted with N2.
        ShowSuccess($"{employee.Name}: income tax (TDS) is now {estimate.MonthlyTds:N2} a month - the payroll takes it from the next run generated.");
    }

    /// <summary>Keeps the picked proof in memory until the declaration is saved; attaching it moves a proposed declaration on to submitted.</summary>
    private async Task OnFilesUploadingAsync(FilesUploadingEventArgs e)
    {
        // Only the first picked file is used.
        var file = e.Files.FirstOrDefault();
        if (file == null)
        {
            return;
        }
        // A null content type for the file name means the store does not accept that extension.
        // The file is refused before it is read.
        if (EmployeeDocumentStore.ContentTypeFor(file.Name) == null)
        {
            ShowError("\"" + file.Name + "\" is not a PDF or image file.");
            return;
        }

        // The read is limited to MaxProofBytes and uses the upload's own cancellation token.
        await using var stream = file.OpenReadStream(MaxProofBytes, file.CancellationTokenSource.Token);
        using var buffer = new MemoryStream();
        await stream.CopyToAsync(buffer);
        // The whole file stays in memory, up to 5 MiB, until AfterSavedAsync stores it or another
        // record loads.
        pendingFileBytes = buffer.ToArray();
        pendingFileName = file.Name;
        // Picking a proof moves only Declared to ProofSubmitted. Approved or Rejected stay as they are.
        if (Entity.Status == TaxDeclarationStatus.Declared)
        {
            Entity.Status = TaxDeclarationStatus.ProofSubmitted;
        }
        // Re-renders so the pending file name and any status change show at once.
        StateHasChanged();
    }

    /// <summary>Link to the proof; none for a row not saved yet or without proof.</summary>
    private static string? ProofUrl(TaxDeclaration declaration) =>
        declaration.Id != 0 && declaration.HasProof ? $"/human-resource/tax-declarations/{declaration.Id}/proof" : null;

    /// <summary>
    /// Approved, Rejected and ProofSubmitted each get their own tone; Declared and any other status
    /// fall to Muted.
    /// </summary>
    private static BadgeTone Tone(TaxDeclarationStatus status) => status switch
    {
        TaxDeclarationStatus.Approved => BadgeTone.Ok,
        TaxDeclarationStatus.Rejected => BadgeTone.Danger,
        TaxDeclarationStatus.ProofSubmitted => BadgeTone.Warn,
        _ => BadgeTone.Muted
    };

    /// <summary>Approving fills the approved amount from the declared one when none was given; moving off Approved clears the approved amount.</summary>
    private void StatusChanged()
    {
        // Approving with a zero approved amount copies the declared one, so 120,000 declared and 0
        // approved becomes 120,000. An amount already typed is kept.
        if (Entity.Status == TaxDeclarationStatus.Approved && Entity.ApprovedAmount == 0)
        {
            Entity.ApprovedAmount = Entity.DeclaredAmount;
        }
        else if (Entity.Status != TaxDeclarationStatus.Approved)
        {
            // Any status other than Approved clears the amount; PrepareForSave clears it again on
            // save.
            Entity.ApprovedAmount = 0;
        }
    }

    /// <summary>
    /// Collects every failed rule first, so one message can report them all, and returns false when
    /// any rule failed.
    /// </summary>
    protected override Task<bool> ValidateBeforeSaveAsync()
    {
        // Trimming happens before the checks; a null description becomes an empty string.
        Entity.Description = Entity.Description?.Trim() ?? string.Empty;

        var complaints = new List<string>();
        if (Entity.EmployeeId <= 0)
        {
            complaints.Add("Pick the employee.");
        }
        // This holds for every status, but only Approved can keep a nonzero approved amount once
        // saved.
        if (Entity.ApprovedAmount > Entity.DeclaredAmount)
        {
            complaints.Add("The approved amount cannot be more than the declared amount.");
        }
        // Covers an approval whose declared amount is zero, where StatusChanged had nothing to
        // copy.
        if (Entity.Status == TaxDeclarationStatus.Approved && Entity.ApprovedAmount <= 0)
        {
            complaints.Add("An approved declaration needs its approved amount.");
        }
        // The proof can be one already stored or one picked and waiting for the save.
        if (Entity.Status == TaxDeclarationStatus.Approved && !Entity.HasProof && pendingFileBytes == null)
        {
            complaints.Add("Attach the proof before approving.");
        }

        // For example, no employee together with an approved amount above the declared one shows
        // both sentences, joined by a space.
        if (complaints.Count > 0)
        {
            ShowError(string.Join(" ", complaints));
            return Task.FromResult(false);
        }
        return Task.FromResult(true);
    }

    /// <summary>
    /// Runs the base preparation first, then keeps the approval fields in line with the status.
    /// </summary>
    protected override void PrepareForSave(TaxDeclaration entity)
    {
        base.PrepareForSave(entity);

        // A declaration that is not approved carries no approved amount, date or approver.
        if (entity.Status != TaxDeclarationStatus.Approved)
        {
            entity.ApprovedAmount = 0;
            entity.ApprovedOn = null;
            entity.ApprovedBy = null;
        }
        else if (entity.ApprovedOn == null)
        {
            // An approval keeps its first stamp. The date and user are set only while ApprovedOn
            // is empty, so later edits to an approved row do not move them.
            entity.ApprovedOn = Today;
            entity.ApprovedBy = SignedInUser;
        }
    }

    /// <summary>
    /// The Employee navigation is cleared first because EF Core's Update walks the entity graph and
    /// would otherwise mark the included employee for update as well.
    /// </summary>
    protected override Task UpdateAsync(HumanResourceDbContext context, TaxDeclaration entity)
    {
        entity.Employee = null;
        context.Update(entity);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Attaches a pending proof to the saved row, then refreshes the estimate.
    /// </summary>
    protected override async Task AfterSavedAsync(TaxDeclaration entity, bool wasEditing)
    {
        // Runs only when a file was picked.
        if (pendingFileBytes != null && pendingFileName != null)
        {
            var store = Services.GetRequiredService<EmployeeDocumentStore>();
            await using var context = await DbFactory.CreateDbContextAsync();
            // The saved row is read again by id and tracked, so the new file columns can be
            // written on it.
            var saved = await context.TaxDeclarations.FirstOrDefaultAsync(d => d.Id == entity.Id);
            if (saved != null)
            {
                try
                {
                    await using var content = new MemoryStream(pendingFileBytes);
                    // The file is stored under the declaration's employee id, using the name it
                    // was picked with.
                    var stored = await store.SaveAsync(saved.EmployeeId, content, pendingFileName);
                    // The old stored name is captured before it is replaced. That file is deleted
                    // only after the new names have been committed.
                    var old = saved.StoredFileName;
                    saved.StoredFileName = stored.StoredFileName;
                    saved.ProofFileName = stored.DisplayFileName;
                    saved.ContentType = stored.ContentType;
                    await context.SaveChangesAsync();
                    store.Delete(old);
                }
                catch (DocumentUploadException exception)
                {
                    // The declaration stays saved. Only the attach failed, and the message says
                    // so.
                    ShowError("The declaration is saved, but the proof was not attached: " + exception.Message);
                }
            }

            // The pending file is cleared whatever happened to the attach, so a failed proof must
            // be picked again.
            pendingFileBytes = null;
            pendingFileName = null;
            // Reloads so the grid and the form show the new proof columns.
            await ReloadAsync();
        }

        // Runs after every save, because the status and approved amount may have changed the
        // year's approved total.
        await LoadEstimateAsync();
    }

    /// <summary>
    /// Matches the search text against the declaration serial, the employee's name and serial, and
    /// the description. The Employee! inside the expression is translated into a join, not run in
    /// memory.
    /// </summary>
    protected override IQueryable<TaxDeclaration> ApplySearch(IQueryable<TaxDeclaration> query, string text)
    {
        string like = LikePattern(text);
        return query.Where(d => EF.Functions.Like(d.SerialNumber, like) || EF.Functions.Like(d.Employee!.Name, like) || EF.Functions.Like(d.Employee!.SerialNumber, like) || EF.Functions.Like(d.Description, like));
    }

    /// <summary>
    /// Includes Employee for the grid, the search and the export. Rows are ordered by newest
    /// financial year first, then newest id.
    /// </summary>
    protected override IQueryable<TaxDeclaration> Query(HumanResourceDbContext context) =>
        context.TaxDeclarations.Include(d => d.Employee).OrderByDescending(d => d.FinancialYear).ThenByDescending(d => d.Id);

    /// <summary>
    /// Copies each listed column into a new entity, including the audit, proof and approval fields.
    /// </summary>
    protected override TaxDeclaration Clone(TaxDeclaration s) => new()
    {
        Id = s.Id, SerialNumber = s.SerialNumber, CreatedUtc = s.CreatedUtc, CreatedBy = s.CreatedBy, UpdatedUtc = s.UpdatedUtc, UpdatedBy = s.UpdatedBy,
        EmployeeId = s.EmployeeId, FinancialYear = s.FinancialYear, Section = s.Section, Description = s.Description,
        DeclaredAmount = s.DeclaredAmount, ApprovedAmount = s.ApprovedAmount, Status = s.Status, Remarks = s.Remarks,
        StoredFileName = s.StoredFileName, ProofFileName = s.ProofFileName, ContentType = s.ContentType, ApprovedOn = s.ApprovedOn, ApprovedBy = s.ApprovedBy
    };

    /// <summary>
    /// Fields joined with "|" for the fingerprint. A picked proof alone changes it, while
    /// SerialNumber, the audit fields and the approval stamps do not.
    /// </summary>
    protected override string Fingerprint(TaxDeclaration e) => string.Join("|",
        e.EmployeeId, e.FinancialYear, e.Section, e.Description, e.DeclaredAmount, e.ApprovedAmount, e.Status, e.Remarks, pendingFileName);

    /// <summary>
    /// The export columns are built once per page instance through Col. Each one reads a value from
    /// a row, using the included Employee where needed.
    /// </summary>
    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } = new ExportColumn[]
    {
        Col("Declaration No", e => e.SerialNumber),
        Col("Employee Code", e => e.Employee?.SerialNumber),
        Col("Employee", e => e.Employee?.Name),
        Col("Year", e => e.YearLabel),
        Col("Claimed under", e => TaxEstimator.Label(e.Section)),
        Col("Description", e => e.Description),
        Col("Declared", e => e.DeclaredAmount),
        Col("Approved", e => e.ApprovedAmount),
        Col("Status", e => TaxEstimator.Label(e.Status)),
        Col("Proof", e => e.ProofFileName),
        Col("Approved on", e => e.ApprovedOn),
        Col("Approved by", e => e.ApprovedBy),
        Col("Remarks", e => e.Remarks),
        Col("Created", e => e.CreatedLocal),
        Col("Updated", e => e.UpdatedLocal)
    };

    /// <summary>
    /// A list copy of the store's accepted extensions, given to the picker as AllowedExtensions.
    /// </summary>
    private static readonly List<string> AllowedExtensions = [.. EmployeeDocumentStore.AcceptedExtensions];
    /// <summary>
    /// Static and shared by all instances. It holds one choice for each TaxBenefitSection value, in
    /// the order Enum.GetValues returns them.
    /// </summary>
    private static readonly List<Choice<TaxBenefitSection>> sections =
        Enum.GetValues<TaxBenefitSection>().Select(s => new Choice<TaxBenefitSection>(s, TaxEstimator.Label(s))).ToList();

    /// <summary>
    /// The value and display text pairs behind the year and section combo boxes, bound by their
    /// property names.
    /// </summary>
    public sealed record Choice<T>(T Value, string Text);

    /// <summary>
    /// Applied to the page so it renders interactively through RenderModes.InteractiveNoPrerender.
    /// </summary>
    private sealed class InteractiveNoPrerenderAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
    }
}
