
/*
 * Edits and lists project expenses on top of an EntryPage base. OnLoadedAsync loads the posted
 * day-end dates and every lookup list into fields. BuildRenderTree hands EntryScreen a header, a
 * form and grid columns built from those lists, while Query and ApplySearch supply the grid's
 * rows. The form shows one reference pair chosen by ExpenseType. Change handlers keep dependent
 * picks consistent with their parent choice, PrepareForSave repeats the type rule on the saved
 * record, and CreateNew applies the query-string prefill to the first new entry only.
 */
using Best.Controls;
using Best.Core.Components;
using Best.Core.Components.Entry;
using Best.Core.Components.Layout;
using Best.Core.Entry;

using Contracting.Data;
using Contracting.Models;

using DevExpress.Blazor;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;

using Microsoft.EntityFrameworkCore;

using System.Linq.Expressions;

namespace Best.Components.Pages.ContractingModule;

/// <summary>
/// Project Expenses (Contracting) - money paid out against a project and its stage, for a
/// customer and proposal, or to a supplier against a purchase bill. The serial ("EX-nnn")
/// is the visible day-book number.
/// </summary>
/// <remarks>
/// Project, customer and supplier lookups refresh after a quick-add, and a stage picked on
/// one entry is cleared if another project is chosen (it belongs to the project). The
/// reference fields shown follow the expense type, and a type change clears the pairs
/// that belong to the other types. An expense dated on a posted day shows a warning.
/// </remarks>
[Authorize(Policy = "PageAccess")]
[Route("/contracting/expenses")]
[Expenses.NoPrerenderRenderMode]
public class Expenses : EntryPage<ProjectExpense, ContractingDbContext>
{
    /// <summary>
    /// Lookup lists start empty and are replaced in OnLoadedAsync, so a render before loading shows
    /// empty combos instead of failing on null; the filtered views below read these lists in
    /// memory.
    /// </summary>
    private List<Project> projects = new();
    private List<Customer> customers = new();
    private List<Supplier> suppliers = new();
    private List<Proposal> proposals = new();
    private List<PurchaseBill> bills = new();
    /// <summary>
    /// Holds stages for every project, ordered by project then sequence; StagesForProject narrows
    /// it per entry instead of querying again when the project changes.
    /// </summary>
    private List<ProjectStage> allStages = new();

    // The fields the entry screen validates, each with the input to focus on a failure.
    private static readonly (string Property, string FocusSelector)[] ValidatedFields =
    [
        (nameof(ProjectExpense.ProjectId), "#expenseProjectInput"),
        (nameof(ProjectExpense.SupplierId), "#expenseSupplierInput"),
        (nameof(ProjectExpense.Description), "#expenseDescriptionInput"),
        (nameof(ProjectExpense.Amount), "#expenseAmountInput"),
    ];

    // Every active day-end date. Filled in OnLoadedAsync; a record dated on one of
    // these is posted to Accounting and shows a warning here.
    private HashSet<DateTime> postedDays = new();

    /// <summary>
    /// This entry's stages, filtered to the chosen project and ordered by their sequence.
    /// </summary>
    private IEnumerable<ProjectStage> StagesForProject =>
        allStages.Where(s => s.ProjectId == Entity.ProjectId).OrderBy(s => s.Sequence);

    // Whether the query-string prefill has been used. It applies to the first new entry
    // only; later new entries start empty.
    private bool prefillUsed;

    /// <summary>
    /// Passes this page, the validated-field table and three render fragments to EntryScreen, which
    /// lays them out; the fragments are rebuilt on each render, so the form always reflects the
    /// current Entity and lookup lists.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<EntryScreen>(0);
        builder.AddComponentParameter(1, "Title", "Expenses");
        builder.AddComponentParameter(2, "Page", (IEntryScreen)this);
        builder.AddComponentParameter(3, "ValidatedFields", ValidatedFields);
        builder.AddAttribute(4, "HeaderContent", (RenderFragment)BuildHeader);
        builder.AddAttribute(5, "Fields", (RenderFragment)BuildFields);
        builder.AddAttribute(6, "Columns", (RenderFragment)BuildColumns);
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders only the back link, driven by ReturnUrl and ReturnCaption from the base page.
    /// </summary>
    private void BuildHeader(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BackToSourceLink>(0);
        builder.AddComponentParameter(1, "Url", ReturnUrl);
        builder.AddComponentParameter(2, "Caption", ReturnCaption);
        builder.CloseComponent();
    }

    /// <summary>
    /// The warning is looked up by the date part of ExpenseDate, matching how postedDays stores its
    /// keys, so a time part on the expense does not hide the warning.
    /// </summary>
    private void BuildFields(RenderTreeBuilder builder)
    {
        if (postedDays.Contains(Entity.ExpenseDate.Date))
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "alert alert-warning py-1 px-2 small mb-2");
            builder.AddAttribute(2, "id", "expenseDayPosted");
            builder.AddAttribute(3, "role", "status");
            // The date is written first and the message follows as a second content node, giving
            // text such as a formatted day followed by "is posted to Accounting".
            builder.AddContent(4, Entity.ExpenseDate.ToString("dd-MMM-yyyy"));
            builder.AddContent(5, " is posted to Accounting (day end): its expenses cannot be added, changed or removed. A Super Admin can reopen the day.");
            builder.CloseElement();
        }

        // The form layout uses sequence 6 whether or not the warning block above was emitted, so
        // the renderer can match it across renders when the warning appears or disappears.
        builder.OpenComponent<DxFormLayout>(6);
        builder.AddComponentParameter(7, "CssClass", "w-100 floating-form");
        builder.AddComponentParameter(8, "CaptionPosition", CaptionPosition.Vertical);
        builder.AddAttribute(9, "ChildContent", (RenderFragment)BuildFormItems);
        builder.CloseComponent();
    }

    /// <summary>
    /// Adds one form layout item with its caption, width and editor.
    /// </summary>
    private static void AddItem(RenderTreeBuilder builder, int sequence, string caption, int colSpan, RenderFragment content)
    {
        // A region gives each item its own sequence numbering, so the inner numbers 0 to 3 and
        // every editor's numbers restart per item without clashing with other items; the outer
        // sequence passed in must stay fixed for each field.
        builder.OpenRegion(sequence);
        builder.OpenComponent<DxFormLayoutItem>(0);
        builder.AddComponentParameter(1, "Caption", caption);
        builder.AddComponentParameter(2, "ColSpanMd", colSpan);
        // The layout item's child template receives a context object that is ignored; the same
        // prebuilt editor fragment is returned every time.
        builder.AddAttribute(3, "ChildContent", (RenderFragment<object>)(_ => content));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void BuildFormItems(RenderTreeBuilder builder)
    {
        // Each AddItem call takes a distinct outer sequence number from 0 to 14, including the
        // conditional ones, so fields from different expense types never share a number and are
        // not confused when the type switches.
        AddItem(builder, 0, "Expense No", 3, b =>
        {
            b.OpenComponent<DxTextBox>(0);
            b.AddComponentParameter(1, "InputId", SerialInputId);
            b.AddComponentParameter(2, "NullText", "#auto on save - or type one + Enter to open it");
            b.AddComponentParameter(3, "Text", Entity.SerialNumber);
            // The serial box is bound like any text field; its input id comes from the base page's
            // SerialInputId rather than a literal.
            b.AddComponentParameter(4, "TextChanged", EventCallback.Factory.Create<string>(this, value => Entity.SerialNumber = value));
            b.AddComponentParameter(5, "TextExpression", (Expression<Func<string>>)(() => Entity.SerialNumber));
            b.CloseComponent();
        });

        AddItem(builder, 1, "Type", 4, b =>
        {
            b.OpenComponent<EnumComboBox<ExpenseType>>(0);
            b.AddComponentParameter(1, "InputId", "expenseTypeInput");
            b.AddComponentParameter(2, "Value", Entity.ExpenseType);
            b.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<ExpenseType>(this, value =>
            {
                Entity.ExpenseType = value;
                // The new type is stored before OnTypeChanged runs, because that handler decides
                // what to clear by reading Entity.ExpenseType.
                OnTypeChanged();
            }));
            b.AddComponentParameter(4, "ValueExpression", (Expression<Func<ExpenseType>>)(() => Entity.ExpenseType));
            b.CloseComponent();
        });

        AddItem(builder, 2, "Date", 5, b =>
        {
            b.OpenComponent<AppDateEdit<DateTime>>(0);
            b.AddComponentParameter(1, "InputId", "expenseDateInput");
            b.AddComponentParameter(2, "Date", Entity.ExpenseDate);
            b.AddComponentParameter(3, "DateChanged", EventCallback.Factory.Create<DateTime>(this, value => Entity.ExpenseDate = value));
            b.AddComponentParameter(4, "DateExpression", (Expression<Func<DateTime>>)(() => Entity.ExpenseDate));
            b.CloseComponent();
        });

        // Only one reference group is rendered: the project pair for ProjectExpense, the customer
        // pair for DirectPurchase, and the supplier pair for any other type.
        if (Entity.ExpenseType == ExpenseType.ProjectExpense)
        {
            AddItem(builder, 3, "Project", 8, b =>
            {
                b.OpenComponent<LookupComboBox<Project>>(0);
                b.AddComponentParameter(1, "Data", (IEnumerable<Project>)projects);
                b.AddComponentParameter(2, "InputId", "expenseProjectInput");
                b.AddComponentParameter(3, "NullText", "#pick the project - or + to add one");
                b.AddComponentParameter(4, "ItemLabel", "project");
                // After a quick-add saves a project, all lookup lists are reloaded so the new item
                // can be picked; the id passed back is not used here.
                b.AddComponentParameter(5, "Added", EventCallback.Factory.Create<int>(this, _ => ReloadLookupsAsync()));
                b.AddComponentParameter(6, "Value", Entity.ProjectIdOrZero);
                b.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<int>(this, value =>
                {
                    Entity.ProjectIdOrZero = value;
                    // Runs after the new project id is stored, so OnProjectChanged checks the
                    // current stage against the new project's stages.
                    OnProjectChanged();
                }));
                b.AddComponentParameter(8, "ValueExpression", (Expression<Func<int>>)(() => Entity.ProjectIdOrZero));
                b.AddAttribute(9, "AddContent", (RenderFragment<EventCallback<int>>)(saved => add =>
                {
                    add.OpenComponent<ProjectQuickAdd>(0);
                    add.AddComponentParameter(1, "OnSaved", saved);
                    add.CloseComponent();
                }));
                b.CloseComponent();

                // The validation message is bound to the nullable ProjectId, not to the zero-based
                // value the combo edits, so a rule on ProjectId reports here.
                b.OpenComponent<ValidationMessage<int?>>(10);
                b.AddComponentParameter(11, "For", (Expression<Func<int?>>)(() => Entity.ProjectId));
                b.CloseComponent();
            });

            AddItem(builder, 4, "Stage (optional)", 4, b =>
            {
                b.OpenComponent<DxComboBox<ProjectStage, int>>(0);
                // StagesForProject is evaluated against the project chosen at render time, so
                // picking a project and re-rendering refreshes the stage choices.
                b.AddComponentParameter(1, "Data", StagesForProject);
                b.AddComponentParameter(2, "TextFieldName", "Name");
                b.AddComponentParameter(3, "ValueFieldName", "Id");
                b.AddComponentParameter(4, "InputId", "expenseStageInput");
                b.AddComponentParameter(5, "NullText", "#the stage this belongs to");
                b.AddComponentParameter(6, "FilteringMode", DataGridFilteringMode.Contains);
                b.AddComponentParameter(7, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Auto);
                b.AddComponentParameter(8, "Value", Entity.StageIdOrZero);
                b.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<int>(this, value => Entity.StageIdOrZero = value));
                b.AddComponentParameter(10, "ValueExpression", (Expression<Func<int>>)(() => Entity.StageIdOrZero));
                b.CloseComponent();
            });
        }
        else if (Entity.ExpenseType == ExpenseType.DirectPurchase)
        {
            AddItem(builder, 5, "For Customer (optional)", 6, b =>
            {
                b.OpenComponent<LookupComboBox<Customer>>(0);
                b.AddComponentParameter(1, "Data", (IEnumerable<Customer>)customers);
                b.AddComponentParameter(2, "InputId", "expenseCustomerInput");
                b.AddComponentParameter(3, "NullText", "#the customer this purchase is for - optional");
                b.AddComponentParameter(4, "ItemLabel", "customer");
                b.AddComponentParameter(5, "Added", EventCallback.Factory.Create<int>(this, _ => ReloadLookupsAsync()));
                b.AddComponentParameter(6, "Value", Entity.CustomerIdOrZero);
                b.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<int>(this, value =>
                {
                    Entity.CustomerIdOrZero = value;
                    // Dropping a proposal that no longer fits must follow the customer assignment,
                    // since ProposalsForCustomer filters by the newly stored customer.
                    OnCustomerChanged();
                }));
                b.AddComponentParameter(8, "ValueExpression", (Expression<Func<int>>)(() => Entity.CustomerIdOrZero));
                b.AddAttribute(9, "AddContent", (RenderFragment<EventCallback<int>>)(saved => add =>
                {
                    add.OpenComponent<CustomerQuickAdd>(0);
                    add.AddComponentParameter(1, "OnSaved", saved);
                    add.CloseComponent();
                }));
                b.CloseComponent();
            });

            AddItem(builder, 6, "For Proposal (optional)", 6, b =>
            {
                b.OpenComponent<DxComboBox<Proposal, int?>>(0);
                // With no customer chosen every loaded proposal is offered; once a customer is
                // picked only proposals of that customer's projects remain.
                b.AddComponentParameter(1, "Data", ProposalsForCustomer);
                b.AddComponentParameter(2, "TextFieldName", "Display");
                b.AddComponentParameter(3, "ValueFieldName", "Id");
                b.AddComponentParameter(4, "InputId", "expenseProposalInput");
                b.AddComponentParameter(5, "NullText", "#the proposal this purchase is for - optional");
                b.AddComponentParameter(6, "SearchMode", ListSearchMode.AutoSearch);
                b.AddComponentParameter(7, "SearchFilterCondition", ListSearchFilterCondition.Contains);
                b.AddComponentParameter(8, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Auto);
                b.AddComponentParameter(9, "Value", Entity.ProposalId);
                b.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create<int?>(this, value => Entity.ProposalId = value));
                b.AddComponentParameter(11, "ValueExpression", (Expression<Func<int?>>)(() => Entity.ProposalId));
                b.CloseComponent();
            });
        }
        else
        {
            AddItem(builder, 7, "Supplier", 6, b =>
            {
                b.OpenComponent<LookupComboBox<Supplier>>(0);
                b.AddComponentParameter(1, "Data", (IEnumerable<Supplier>)suppliers);
                b.AddComponentParameter(2, "InputId", "expenseSupplierInput");
                b.AddComponentParameter(3, "NullText", "#the supplier being paid - or + to add one");
                b.AddComponentParameter(4, "ItemLabel", "supplier");
                b.AddComponentParameter(5, "Added", EventCallback.Factory.Create<int>(this, _ => ReloadLookupsAsync()));
                b.AddComponentParameter(6, "Value", Entity.SupplierIdOrZero);
                b.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<int>(this, value =>
                {
                    Entity.SupplierIdOrZero = value;
                    // Stores the supplier first so OnSupplierChanged filters bills and looks up
                    // the name for the new supplier.
                    OnSupplierChanged();
                }));
                b.AddComponentParameter(8, "ValueExpression", (Expression<Func<int>>)(() => Entity.SupplierIdOrZero));
                b.AddAttribute(9, "AddContent", (RenderFragment<EventCallback<int>>)(saved => add =>
                {
                    add.OpenComponent<SupplierQuickAdd>(0);
                    add.AddComponentParameter(1, "OnSaved", saved);
                    add.CloseComponent();
                }));
                b.CloseComponent();

                b.OpenComponent<ValidationMessage<int?>>(10);
                b.AddComponentParameter(11, "For", (Expression<Func<int?>>)(() => Entity.SupplierId));
                b.CloseComponent();
            });

            AddItem(builder, 8, "Against Bill (optional)", 6, b =>
            {
                b.OpenComponent<DxComboBox<PurchaseBill, int?>>(0);
                // BillsForSupplier is empty until a supplier is chosen, so the bill list cannot be
                // used before the supplier.
                b.AddComponentParameter(1, "Data", BillsForSupplier);
                b.AddComponentParameter(2, "TextFieldName", "Display");
                b.AddComponentParameter(3, "ValueFieldName", "Id");
                b.AddComponentParameter(4, "InputId", "expenseBillInput");
                b.AddComponentParameter(5, "NullText", "#the purchase bill this pays - optional");
                b.AddComponentParameter(6, "SearchMode", ListSearchMode.AutoSearch);
                b.AddComponentParameter(7, "SearchFilterCondition", ListSearchFilterCondition.Contains);
                b.AddComponentParameter(8, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Auto);
                b.AddComponentParameter(9, "Value", Entity.PurchaseBillId);
                b.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create<int?>(this, value =>
                {
                    Entity.PurchaseBillId = value;
                    // The bill id is stored before OnBillChanged looks it up; clearing the combo
                    // sets null, the lookup finds nothing and no fields change.
                    OnBillChanged();
                }));
                b.AddComponentParameter(11, "ValueExpression", (Expression<Func<int?>>)(() => Entity.PurchaseBillId));
                b.CloseComponent();
            });
        }

        AddItem(builder, 9, "Category", 3, b =>
        {
            b.OpenComponent<EnumComboBox<ExpenseCategory>>(0);
            b.AddComponentParameter(1, "InputId", "expenseCategoryInput");
            b.AddComponentParameter(2, "Value", Entity.Category);
            b.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<ExpenseCategory>(this, value => Entity.Category = value));
            b.AddComponentParameter(4, "ValueExpression", (Expression<Func<ExpenseCategory>>)(() => Entity.Category));
            b.CloseComponent();
        });

        AddItem(builder, 10, "Description", 9, b =>
        {
            b.OpenComponent<DxTextBox>(0);
            b.AddComponentParameter(1, "InputId", "expenseDescriptionInput");
            b.AddComponentParameter(2, "CssClass", "required-field");
            b.AddComponentParameter(3, "NullText", "#what the money was spent on");
            b.AddComponentParameter(4, "Text", Entity.Description);
            b.AddComponentParameter(5, "TextChanged", EventCallback.Factory.Create<string>(this, value => Entity.Description = value));
            b.AddComponentParameter(6, "TextExpression", (Expression<Func<string>>)(() => Entity.Description));
            b.CloseComponent();

            b.OpenComponent<ValidationMessage<string>>(7);
            b.AddComponentParameter(8, "For", (Expression<Func<string>>)(() => Entity.Description));
            b.CloseComponent();
        });

        AddItem(builder, 11, "Amount", 3, b =>
        {
            b.OpenComponent<DxSpinEdit<decimal>>(0);
            b.AddComponentParameter(1, "ShowSpinButtons", false);
            b.AddComponentParameter(2, "MinValue", 0m);
            // The editor limits entry to amounts from zero up to this ceiling and displays them
            // with two decimals.
            b.AddComponentParameter(3, "MaxValue", 9999999999999m);
            b.AddComponentParameter(4, "DisplayFormat", "N2");
            b.AddComponentParameter(5, "InputId", "expenseAmountInput");
            b.AddComponentParameter(6, "CssClass", "required-field amount-field");
            b.AddComponentParameter(7, "Value", Entity.Amount);
            b.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<decimal>(this, value => Entity.Amount = value));
            b.AddComponentParameter(9, "ValueExpression", (Expression<Func<decimal>>)(() => Entity.Amount));
            b.CloseComponent();

            // The amount's validation message sits in the same item as the editor so a failure on
            // Amount appears under it.
            b.OpenComponent<ValidationMessage<decimal>>(10);
            b.AddComponentParameter(11, "For", (Expression<Func<decimal>>)(() => Entity.Amount));
            b.CloseComponent();
        });

        AddItem(builder, 12, "Paid To", 3, b =>
        {
            b.OpenComponent<DxTextBox>(0);
            b.AddComponentParameter(1, "InputId", "expensePaidToInput");
            b.AddComponentParameter(2, "NullText", "#person or firm paid");
            b.AddComponentParameter(3, "Text", Entity.PaidTo);
            b.AddComponentParameter(4, "TextChanged", EventCallback.Factory.Create<string>(this, value => Entity.PaidTo = value));
            b.AddComponentParameter(5, "TextExpression", (Expression<Func<string>>)(() => Entity.PaidTo));
            b.CloseComponent();
        });

        AddItem(builder, 13, "Payment Mode", 3, b =>
        {
            b.OpenComponent<EnumComboBox<PaymentMethod>>(0);
            b.AddComponentParameter(1, "InputId", "expenseMethodInput");
            b.AddComponentParameter(2, "Value", Entity.PaymentMethod);
            b.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<PaymentMethod>(this, value => Entity.PaymentMethod = value));
            b.AddComponentParameter(4, "ValueExpression", (Expression<Func<PaymentMethod>>)(() => Entity.PaymentMethod));
            b.CloseComponent();
        });

        AddItem(builder, 14, "Ref No", 3, b =>
        {
            b.OpenComponent<DxTextBox>(0);
            b.AddComponentParameter(1, "InputId", "expenseRefInput");
            b.AddComponentParameter(2, "NullText", "#cheque, UTR or voucher no");
            b.AddComponentParameter(3, "Text", Entity.RefNo);
            b.AddComponentParameter(4, "TextChanged", EventCallback.Factory.Create<string>(this, value => Entity.RefNo = value));
            b.AddComponentParameter(5, "TextExpression", (Expression<Func<string>>)(() => Entity.RefNo));
            b.CloseComponent();
        });
    }

    /// <summary>
    /// Columns read navigation properties such as Project.Name and PurchaseBill.SerialNumber, which
    /// are populated by the includes in Query.
    /// </summary>
    private void BuildColumns(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxGridDataColumn>(0);
        builder.AddComponentParameter(1, "FieldName", "SerialNumber");
        builder.AddComponentParameter(2, "Caption", "Expense No");
        builder.AddComponentParameter(3, "Width", "110px");
        builder.CloseComponent();

        builder.OpenComponent<DateColumn>(4);
        builder.AddComponentParameter(5, "FieldName", "ExpenseDate");
        builder.AddComponentParameter(6, "Caption", "Date");
        builder.AddComponentParameter(7, "Width", "110px");
        builder.CloseComponent();

        builder.OpenComponent<EnumColumn<ExpenseType>>(8);
        builder.AddComponentParameter(9, "FieldName", "ExpenseType");
        builder.AddComponentParameter(10, "Caption", "Type");
        builder.AddComponentParameter(11, "Width", "130px");
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(12);
        builder.AddComponentParameter(13, "FieldName", "Project.Name");
        builder.AddComponentParameter(14, "Caption", "Project");
        builder.AddComponentParameter(15, "MinWidth", 140);
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(16);
        builder.AddComponentParameter(17, "FieldName", "Stage.Name");
        builder.AddComponentParameter(18, "Caption", "Stage");
        builder.AddComponentParameter(19, "MinWidth", 110);
        builder.CloseComponent();

        // Fall back to the direct customer on a miscellaneous expense - which carries no project.
        builder.OpenComponent<DxGridDataColumn>(20);
        // This column has no FieldName because its text is computed in the cell template, so
        // sorting is switched off.
        builder.AddComponentParameter(21, "Caption", "Customer");
        builder.AddComponentParameter(22, "MinWidth", 130);
        builder.AddComponentParameter(23, "AllowSort", (bool?)false);
        builder.AddAttribute(24, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context => cell =>
        {
            // The data item is cast and null-checked before use; the project's customer is
            // preferred and the expense's own customer is used when the project or its customer is
            // missing.
            var expense = (ProjectExpense?)context.DataItem;
            cell.AddContent(0, expense is null ? null : expense.Project?.Customer?.Name ?? expense.Customer?.Name);
        }));
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(25);
        builder.AddComponentParameter(26, "FieldName", "Supplier.Name");
        builder.AddComponentParameter(27, "Caption", "Supplier");
        builder.AddComponentParameter(28, "MinWidth", 130);
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(29);
        builder.AddComponentParameter(30, "FieldName", "PurchaseBill.SerialNumber");
        builder.AddComponentParameter(31, "Caption", "Bill");
        builder.AddComponentParameter(32, "Width", "100px");
        builder.CloseComponent();

        builder.OpenComponent<EnumColumn<ExpenseCategory>>(33);
        builder.AddComponentParameter(34, "FieldName", "Category");
        builder.AddComponentParameter(35, "Width", "140px");
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(36);
        builder.AddComponentParameter(37, "FieldName", "Description");
        builder.AddComponentParameter(38, "MinWidth", 180);
        builder.CloseComponent();

        builder.OpenComponent<AmountColumn>(39);
        builder.AddComponentParameter(40, "FieldName", "Amount");
        builder.AddComponentParameter(41, "Width", "130px");
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(42);
        builder.AddComponentParameter(43, "FieldName", "PaidTo");
        builder.AddComponentParameter(44, "Caption", "Paid To");
        builder.AddComponentParameter(45, "Width", "140px");
        builder.CloseComponent();

        // AuditColumns adds its own columns at the end of the grid.
        builder.OpenComponent<AuditColumns>(46);
        builder.CloseComponent();
    }

    /// <summary>
    /// Clears a chosen stage that no longer belongs to the chosen project.
    /// </summary>
    private void OnProjectChanged()
    {
        // Stage 7 of project 2 stays only if project 2 is still chosen; after switching to project
        // 3, stage 7 is not in StagesForProject and the stage is cleared, leaving no pick that
        // belongs to another project.
        if (Entity.StageId is int stageId && !StagesForProject.Any(s => s.Id == stageId))
            Entity.StageId = null;
    }

    /// <summary>
    /// This entry's proposals, filtered to the chosen customer when one is picked.
    /// </summary>
    private IEnumerable<Proposal> ProposalsForCustomer =>
        proposals.Where(p => Entity.CustomerId is not int id || p.Project?.CustomerId == id);

    /// <summary>
    /// This entry's purchase bills, filtered to the chosen supplier.
    /// </summary>
    private IEnumerable<PurchaseBill> BillsForSupplier =>
        bills.Where(b => Entity.SupplierId is int id && b.SupplierId == id);

    /// <summary>
    /// Clears the project / stage, customer / proposal and supplier / bill pair fields
    /// that don't apply to the newly chosen expense type, so an entry can't carry a
    /// reference from a type it no longer is.
    /// </summary>
    private void OnTypeChanged()
    {
        // The three tests are independent, so for each type every pair except its own is cleared;
        // a DirectPurchase keeps customer and proposal and loses project, stage, supplier and
        // bill.
        if (Entity.ExpenseType != ExpenseType.ProjectExpense)
        {
            Entity.ProjectId = null;
            Entity.StageId = null;
        }
        if (Entity.ExpenseType != ExpenseType.DirectPurchase)
        {
            Entity.CustomerId = null;
            Entity.ProposalId = null;
        }
        if (Entity.ExpenseType != ExpenseType.SupplierPayment)
        {
            Entity.SupplierId = null;
            Entity.PurchaseBillId = null;
        }
    }

    /// <summary>
    /// A chosen proposal is dropped when the customer is changed off it.
    /// </summary>
    private void OnCustomerChanged()
    {
        // A proposal whose project has no customer is absent from the filtered list once a
        // customer is picked, so such a proposal is also dropped here.
        if (Entity.ProposalId is int proposalId &&
            !ProposalsForCustomer.Any(p => p.Id == proposalId))
            Entity.ProposalId = null;
    }

    /// <summary>
    /// Supplier-change rule: a chosen bill is dropped when it isn't the new supplier's, and the
    /// supplier's name fills "Paid To" when that is empty.
    /// </summary>
    private void OnSupplierChanged()
    {
        // With no supplier chosen BillsForSupplier is empty, so any chosen bill is cleared.
        if (Entity.PurchaseBillId is int billId &&
            !BillsForSupplier.Any(b => b.Id == billId))
            Entity.PurchaseBillId = null;

        // Paid To is filled only when it is blank or whitespace, so text the user typed is kept;
        // with no supplier chosen no supplier matches and nothing is filled.
        if (string.IsNullOrWhiteSpace(Entity.PaidTo) &&
            suppliers.FirstOrDefault(s => s.Id == Entity.SupplierId) is { } supplier)
            Entity.PaidTo = supplier.Name;
    }

    /// <summary>
    /// A chosen bill fills amount and description from the bill when they are still
    /// empty.
    /// </summary>
    private void OnBillChanged()
    {
        // Looks the bill up in the loaded list; a null PurchaseBillId or an id missing from the
        // list leaves the entry unchanged.
        var bill = bills.FirstOrDefault(b => b.Id == Entity.PurchaseBillId);
        if (bill is null)
            return;

        // Zero counts as an empty amount: a bill of 1,250.00 fills an amount still at 0, while an
        // amount of 900 already typed is kept.
        if (Entity.Amount == 0)
            Entity.Amount = bill.Amount;
        // The filled description names the bill by its serial number, so it reads "Payment against
        // bill" followed by that serial.
        if (string.IsNullOrWhiteSpace(Entity.Description))
            Entity.Description = $"Payment against bill {bill.SerialNumber}";
    }

    /// <summary>
    /// Clears the reference set that doesn't match the chosen type, so a record never
    /// carries, say, a stage while it is still marked Miscellaneous.
    /// </summary>
    protected override void PrepareForSave(ProjectExpense entity)
    {
        // Applies the same clearing as OnTypeChanged to the entity passed in, so the rule holds at
        // save time even when fields were set without a type change in the form.
        if (entity.ExpenseType != ExpenseType.ProjectExpense)
        {
            entity.ProjectId = null;
            entity.StageId = null;
        }
        if (entity.ExpenseType != ExpenseType.DirectPurchase)
        {
            entity.CustomerId = null;
            entity.ProposalId = null;
        }
        if (entity.ExpenseType != ExpenseType.SupplierPayment)
        {
            entity.SupplierId = null;
            entity.PurchaseBillId = null;
        }
    }

    /// <summary>
    /// Optional prefill for a brand-new expense from another screen's "add" action - the
    /// page can open with the project, customer or supplier already chosen.
    /// </summary>
    [SupplyParameterFromQuery(Name = "projectId")]
    public int? PrefillProjectId { get; set; }

    /// <summary>See <see cref="PrefillProjectId"/>.</summary>
    [SupplyParameterFromQuery(Name = "customerId")]
    public int? PrefillCustomerId { get; set; }

    /// <summary>See <see cref="PrefillProjectId"/>.</summary>
    [SupplyParameterFromQuery(Name = "supplierId")]
    public int? PrefillSupplierId { get; set; }

    /// <summary>
    /// Each call creates a fresh expense; the prefill is tried in a fixed order of project, then
    /// supplier, then customer, and only the first positive id is used.
    /// </summary>
    protected override ProjectExpense CreateNew()
    {
        var entity = new ProjectExpense();

        // Only while the prefill hasn't been used yet - it applies to the first new entry.
        if (prefillUsed)
            return entity;

        // The pattern match requires a value above zero, so a missing or zero query parameter
        // skips this branch; a project prefill keeps the type a new ProjectExpense starts with.
        if (PrefillProjectId is > 0)
        {
            entity.ProjectId = PrefillProjectId;
        }
        else if (PrefillSupplierId is > 0)
        {
            // A supplier prefill is the Against-Bill type - the only type that carries a
            // supplier - so the form shows the supplier pair, not the project default.
            entity.ExpenseType = ExpenseType.SupplierPayment;
            // With both supplierId=5 and customerId=9 in the query string, this branch wins: the
            // entry becomes SupplierPayment with supplier 5 and the customer is ignored.
            entity.SupplierId = PrefillSupplierId;
        }
        else if (PrefillCustomerId is > 0)
        {
            // Choosing DirectPurchase makes the form show the customer pair, so the prefilled
            // customer is visible.
            entity.ExpenseType = ExpenseType.DirectPurchase;
            entity.CustomerId = PrefillCustomerId;
        }
        else
        {
            // Without any prefill the flag stays unset, so the entity is returned unchanged.
            return entity;
        }

        // Set only after a prefill was applied, so later calls take the early return and start
        // empty even though the query values remain.
        prefillUsed = true;
        return entity;
    }

    // The expense's own (visible day-book) serial: key "Expense" with the "EX" prefix.
    protected override string SequenceKey => "Expense";
    /// <summary>
    /// The prefix the expense serial uses in the day book.
    /// </summary>
    protected override string SerialPrefix => "EX";
    /// <summary>
    /// The lower-case noun for one record, distinct from the page title "Expenses".
    /// </summary>
    protected override string EntityLabel => "expense";
    /// <summary>
    /// Records are named by their description.
    /// </summary>
    protected override string DisplayName(ProjectExpense entity) => entity.Description;

    /// <summary>
    /// The search text is turned into one LIKE pattern tested against several columns, so a match
    /// in any of them returns the expense.
    /// </summary>
    protected override IQueryable<ProjectExpense> ApplySearch(IQueryable<ProjectExpense> query, string text)
    {
        // Contains-match: wrap in wildcards, then neutralise the wildcard characters
        // inside the user's own search text so % and _ match literally.
        var pattern = "%" + text
            .Replace("[", "[[]")
            .Replace("%", "[%]")
            .Replace("_", "[_]") + "%";
        // The bracket must be escaped first; otherwise the brackets added for % and _ would be
        // escaped again. Tracing "50%_off": "%" becomes "[%]", "_" becomes "[_]", and wrapping
        // gives "%50[%][_]off%".
        return query.Where(e =>
            EF.Functions.Like(e.SerialNumber, pattern) ||
            EF.Functions.Like(e.Description, pattern) ||
            EF.Functions.Like(e.PaidTo, pattern) ||
            EF.Functions.Like(e.RefNo, pattern) ||
            EF.Functions.Like(e.Project.Name, pattern) ||
            EF.Functions.Like(e.Project.Customer.Name, pattern) ||
            EF.Functions.Like(e.Customer.Name, pattern) ||
            EF.Functions.Like(e.Supplier.Name, pattern));
    }

    /// <summary>
    /// The includes load every navigation that the grid columns, the Customer fallback and the
    /// export read; rows come newest first, and Id breaks ties between equal creation times so the
    /// order stays stable.
    /// </summary>
    protected override IQueryable<ProjectExpense> Query(ContractingDbContext context)
        => context.ProjectExpenses
            .Include(e => e.Project).ThenInclude(p => p.Customer)
            .Include(e => e.Customer)
            .Include(e => e.Supplier)
            .Include(e => e.PurchaseBill)
            .Include(e => e.Stage)
            .OrderByDescending(e => e.CreatedUtc)
            .ThenByDescending(e => e.Id);

    /// <summary>
    /// All lookups are read without tracking, because they are only displayed and filtered in
    /// memory and never saved from this page.
    /// </summary>
    protected override async Task OnLoadedAsync(ContractingDbContext context)
    {
        // Only Posted day-ends are kept; the second Date call runs in memory and drops any time
        // part, so the set's keys match the ExpenseDate.Date lookup in BuildFields.
        postedDays = (await context.DayEnds.AsNoTracking()
            .Where(d => d.Status == DayEndStatus.Posted)
            .Select(d => d.Date).ToListAsync()).Select(d => d.Date).ToHashSet();

        // Projects are loaded with their customers, and proposals with their project and its
        // customer, so the lists and the proposal filter can read them without more queries.
        projects = await context.Projects.AsNoTracking()
            .Include(p => p.Customer)
            .OrderBy(p => p.Id).ToListAsync();
        customers = await context.Customers.AsNoTracking()
            .OrderBy(c => c.Id).ToListAsync();
        suppliers = await context.Suppliers.AsNoTracking()
            .OrderBy(s => s.Id).ToListAsync();
        proposals = await context.Proposals.AsNoTracking()
            .Include(p => p.Project).ThenInclude(p => p!.Customer)
            .OrderBy(p => p.Id).ToListAsync();
        bills = await context.PurchaseBills.AsNoTracking()
            .OrderBy(b => b.Id).ToListAsync();
        // Loaded in project then sequence order, matching the order StagesForProject presents.
        allStages = await context.ProjectStages.AsNoTracking()
            .OrderBy(s => s.ProjectId).ThenBy(s => s.Sequence).ToListAsync();
    }

    /// <summary>
    /// Copies the scalar and key fields into a new instance; navigation properties such as Project
    /// or Supplier are not copied, so the copy carries ids only.
    /// </summary>
    protected override ProjectExpense Clone(ProjectExpense source) => new()
    {
        Id = source.Id,
        SerialNumber = source.SerialNumber,
        CreatedUtc = source.CreatedUtc,
        UpdatedUtc = source.UpdatedUtc,
        ExpenseType = source.ExpenseType,
        ProjectId = source.ProjectId,
        StageId = source.StageId,
        CustomerId = source.CustomerId,
        ProposalId = source.ProposalId,
        SupplierId = source.SupplierId,
        PurchaseBillId = source.PurchaseBillId,
        Category = source.Category,
        Description = source.Description,
        Amount = source.Amount,
        ExpenseDate = source.ExpenseDate,
        PaidTo = source.PaidTo,
        PaymentMethod = source.PaymentMethod,
        RefNo = source.RefNo,
    };

    /// <summary>
    /// Joins the user-editable fields with "|"; Id, serial and timestamps are left out, so two
    /// records with the same entered values give the same string, and a null id becomes an empty
    /// segment between bars.
    /// </summary>
    protected override string Fingerprint(ProjectExpense e) => string.Join("|",
        e.ExpenseType,
        e.ProjectId,
        e.StageId,
        e.CustomerId,
        e.ProposalId,
        e.SupplierId,
        e.PurchaseBillId,
        e.Category,
        e.Description,
        e.Amount,
        e.ExpenseDate,
        e.PaidTo,
        e.PaymentMethod,
        e.RefNo);

    #region Export to Excel

    /// <summary>
    /// The export reads the same navigations as the grid, so it depends on the includes in Query;
    /// enum columns are written as their labels rather than raw values.
    /// </summary>
    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Expense No", e => e.SerialNumber),
        Col("Date", e => e.ExpenseDate),
        Col("Type", e => EnumOption<ExpenseType>.Label(e.ExpenseType)),
        Col("Project", e => e.Project?.Name),
        Col("Stage", e => e.Stage?.Name),
        // Fall back to the direct customer on a miscellaneous expense - which carries no project.
        Col("Customer", e => e.Project?.Customer?.Name ?? e.Customer?.Name),
        Col("Supplier", e => e.Supplier?.Name),
        Col("Bill", e => e.PurchaseBill?.SerialNumber),
        Col("Category", e => EnumOption<ExpenseCategory>.Label(e.Category)),
        Col("Description", e => e.Description),
        Col("Amount", e => e.Amount),
        Col("Paid To", e => e.PaidTo),
        Col("Created", e => e.CreatedLocal),
        Col("Updated", e => e.UpdatedLocal),
    ];

    #endregion

    /// <summary>
    /// Renders this page interactively without prerendering.
    /// </summary>
    private sealed class NoPrerenderRenderModeAttribute : RenderModeAttribute
    {
        /// <summary>
        /// Supplies the interactive, no-prerender mode from RenderModes to the attribute placed on
        /// the page class.
        /// </summary>
        public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
    }
}
