/*
 * A Blazor page for keeping one opening balance per account head. LoadLookupsAsync fills the head
 * list, the set of head ids that already have a balance, and the debit and credit totals;
 * rendering then reads these for the account picker and the totals strip. ValidateEntityAsync
 * rejects a save on a fiscal-year problem, a field-rule problem or a second balance for the same
 * head. PrepareForSave stamps the year-start date and marks changed amounts as Manual. The markup
 * is built by hand with RenderTreeBuilder, and what it shows depends on Disabled and NoYear.
 */
using Accounting.Data;
using Accounting.Models;
using Accounting.Services;
using Best.Components.Pages.ContractingModule;
using Best.Controls;
using Best.Core.Components;
using Best.Core.Components.Entry;
using Best.Core.Components.Layout;
using Best.Core.Components.Pages;
using Best.Core.Entry;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace Best.Components.Pages.AccountingModule;

/// Opening balances - one balance per account as at the fiscal year start. Single grid +
/// edit form like the other entry pages; the form picks among accounts not yet opened.
/// Without a fiscal year only the year banner shows.
[Authorize(Policy = "PageAccess")]
[Route("/accounting/opening-balances")]
[OpeningBalances.NoPrerenderRenderMode]
public class OpeningBalances : AccountingEntryPage<OpeningBalance>
{
    /// Heads the add/duplicate form can pick: active accounts not already opened, plus
    /// the row being edited (the form's own account).
    private IEnumerable<AccountHead> HeadChoices =>
        heads.Where(h => h.IsActive && !withOpening.Contains(h.Id) || h.Id == Entity.AccountHeadId);

    /// Totals over every balance and the difference. The difference is ZERO when the
    /// year opens out; while in progress it's simply how much is still unposted.
    private decimal totalDebit;
    private decimal totalCredit;
    /// <summary>
    /// Worked example: debits 10,000 and credits 12,500 give -2,500, which RenderTotals reports as
    /// a warning with credits exceeding debits. Both totals change only in LoadLookupsAsync, so
    /// unsaved form edits don't move them.
    /// </summary>
    private decimal difference => totalDebit - totalCredit;

    protected override string SequenceKey => "OpeningBalance";
    protected override string SerialPrefix => "OB";
    protected override string EntityLabel => "opening balance";

    // Show the account head in the header line instead of the serial number.
    protected override string DisplayName(OpeningBalance entity) =>
        heads.FirstOrDefault(h => h.Id == entity.AccountHeadId)?.Display ?? entity.SerialNumber;

    /// <summary>
    /// The date falls back to today only when no fiscal-year start is known; PrepareForSave
    /// overwrites it with YearStart again whenever one exists.
    /// </summary>
    protected override OpeningBalance CreateNew() =>
        new() { AsOfDate = YearStart ?? DateTime.Today };

    /// <summary>
    /// These keep a row one-sided. With credit 500, typing a debit of 200 sets credit to 0. A zero
    /// entry clears nothing, so both sides may be zero.
    /// </summary>
    private void OnDebitChanged() { if (Entity.Debit > 0) { Entity.Credit = 0; } }
    private void OnCreditChanged() { if (Entity.Credit > 0) { Entity.Debit = 0; } }

    /// <summary>
    /// Inactive heads are loaded too, so DisplayName and the edited row's own head still resolve.
    /// Only HeadChoices narrows the list to active accounts.
    /// </summary>
    protected override async Task LoadLookupsAsync(AccountingDbContext context)
    {
        heads = await context.AccountHeads.AsNoTracking().OrderBy(h => h.Code).ToListAsync();
        // Ids come from every existing balance; HeadChoices uses this set to hide accounts already
        // opened.
        withOpening = (await context.OpeningBalances.AsNoTracking()
            .Select(o => o.AccountHeadId).ToListAsync()).ToHashSet();

        // Totals across ALL opening balances, independent of the grid paging.
        var totals = await context.OpeningBalances.AsNoTracking()
            .GroupBy(_ => 1)
            .Select(g => new { Debit = g.Sum(o => o.Debit), Credit = g.Sum(o => o.Credit) })
            .FirstOrDefaultAsync();
        // GroupBy on a constant puts every row in one group, so both sums come from one query.
        // With no balances there is no group, FirstOrDefaultAsync yields null, and both totals
        // fall back to zero.
        totalDebit = totals?.Debit ?? 0;
        totalCredit = totals?.Credit ?? 0;
    }

    /// <summary>
    /// Checks run in order, and the first failing step shows its message and returns false. The
    /// year check is skipped entirely when YearInfo is null.
    /// </summary>
    protected override async Task<bool> ValidateEntityAsync()
    {
        if (YearInfo is not null)
        {
            // A non-null result is the message to show; null means the year accepts opening
            // balances.
            var yearProblem = OpeningBalanceService.YearProblem(YearInfo);
            if (yearProblem is not null) { ShowError(yearProblem); return false; }
        }

        // All field problems are joined with spaces into one error, so the operator sees every one
        // at once.
        var problems = OpeningBalanceService.Problems(Entity);
        if (problems.Count > 0) { ShowError(string.Join(" ", problems)); return false; }

        // One balance per account - a second is a confusing near-duplicate the operator
        // should edit instead.
        await using var context = await DbFactory.CreateDbContextAsync();
        // The database is checked again with a fresh context instead of the withOpening set, so a
        // balance added since the lookups loaded is still caught. Excluding Entity.Id keeps an
        // edited row from matching itself.
        var duplicate = await context.OpeningBalances
            .AnyAsync(o => o.AccountHeadId == Entity.AccountHeadId && o.Id != Entity.Id);
        if (duplicate)
        {
            ShowError("This account already has an opening balance - open it in the list and change it there.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Source becomes Manual for a new row (Original is null) or when debit or credit differs from
    /// Original. An edit that leaves both amounts alone keeps its Source, such as CarriedForward.
    /// </summary>
    protected override void PrepareForSave(OpeningBalance entity)
    {
        // Keyed in or changed here -> Manual.
        entity.AsOfDate = YearStart ?? entity.AsOfDate;
        if (Original is null || Original.Debit != entity.Debit || Original.Credit != entity.Credit)
        {
            entity.Source = OpeningBalanceSource.Manual;
        }
    }

    /// <summary>
    /// One LIKE pattern is matched against the serial, the head code and the head name; a row is
    /// kept if any of them match.
    /// </summary>
    protected override IQueryable<OpeningBalance> ApplySearch(IQueryable<OpeningBalance> query, string text)
    {
        var pattern = LikePattern(text);
        return query.Where(o =>
            EF.Functions.Like(o.SerialNumber, pattern) ||
            EF.Functions.Like(o.AccountHead.Code, pattern) ||
            EF.Functions.Like(o.AccountHead.Name, pattern));
    }

    /// <summary>
    /// AccountHead is included so the Code and Name grid columns and the export columns have data.
    /// Id breaks ties between rows with the same CreatedUtc, which keeps the order stable.
    /// </summary>
    protected override IQueryable<OpeningBalance> Query(AccountingDbContext context) =>
        context.OpeningBalances
            .Include(o => o.AccountHead)
            .OrderByDescending(o => o.CreatedUtc)
            .ThenByDescending(o => o.Id);

    /// <summary>
    /// Only scalar fields are copied, not the AccountHead navigation; AccountHeadId carries the
    /// link, and readers of AccountHead use ?. to allow for it being null.
    /// </summary>
    protected override OpeningBalance Clone(OpeningBalance source) => new()
    {
        Id = source.Id,
        SerialNumber = source.SerialNumber,
        CreatedUtc = source.CreatedUtc,
        CreatedBy = source.CreatedBy,
        UpdatedUtc = source.UpdatedUtc,
        UpdatedBy = source.UpdatedBy,
        AccountHeadId = source.AccountHeadId,
        Debit = source.Debit,
        Credit = source.Credit,
        AsOfDate = source.AsOfDate,
        Source = source.Source,
        LegacyId = source.LegacyId,
    };

    /// <summary>
    /// Only head, debit and credit feed this, so a change to the serial, date or source alone
    /// leaves the fingerprint unchanged.
    /// </summary>
    protected override string Fingerprint(OpeningBalance e) =>
        string.Join("|", e.AccountHeadId, e.Debit, e.Credit);

    /// <summary>
    /// Code and Name export blank when AccountHead isn't loaded. Source exports the plain enum
    /// name, not the spaced label the grid shows through SourceText.
    /// </summary>
    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Opening No", e => e.SerialNumber),
        Col("Code", e => e.AccountHead?.Code),
        Col("Account", e => e.AccountHead?.Name),
        Col("Debit", e => e.Debit),
        Col("Credit", e => e.Credit),
        Col("Source", e => e.Source.ToString()),
        Col("Created", e => e.CreatedLocal),
        Col("Updated", e => e.UpdatedLocal),
    ];

    /// <summary>
    /// Both start empty so HeadChoices and DisplayName work before LoadLookupsAsync has run.
    /// </summary>
    private List<AccountHead> heads = [];
    private HashSet<int> withOpening = [];

    /// <summary>
    /// Each pair links a model property to a CSS selector passed to EntryScreen. The ids must stay
    /// equal to the InputIds set in RenderHeadInput and RenderAmountInput; renaming one side means
    /// renaming the other.
    /// </summary>
    private static readonly (string Field, string Selector)[] ValidatedFields =
    [
        (nameof(OpeningBalance.AccountHeadId), "#openingHeadInput"),
        (nameof(OpeningBalance.Debit), "#openingDebitInput"),
        (nameof(OpeningBalance.Credit), "#openingCreditInput"),
    ];

    /// <summary>
    /// The three branches are exclusive and each returns on its own. Their sequence numbers stay
    /// distinct across branches so Blazor can diff the tree when switching from one branch to
    /// another.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Disabled)
        {
            builder.OpenComponent<NotFoundContent>(0);
            builder.CloseComponent();
            return;
        }

        // With no fiscal year only the header, band and a YearBanner flagged Missing render: no
        // grid and no form.
        if (NoYear)
        {
            builder.OpenComponent<PageHeader>(1);
            builder.AddComponentParameter(2, "Title", "Opening Balances");
            builder.CloseComponent();
            builder.OpenComponent<AccountingHeaderBand>(3);
            builder.CloseComponent();
            builder.OpenComponent<YearBanner>(4);
            builder.AddComponentParameter(5, "Missing", true);
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<EntryScreen>(6);
        builder.AddComponentParameter(7, "Title", "Opening Balances");
        // The page hands itself to EntryScreen through the IEntryScreen interface.
        builder.AddComponentParameter(8, "Page", (IEntryScreen)this);
        builder.AddComponentParameter(9, "ValidatedFields", ValidatedFields);
        builder.AddComponentParameter(10, "HeaderContent", (RenderFragment)(header =>
        {
            header.OpenComponent<AccountingHeaderBand>(0);
            header.CloseComponent();
        }));
        builder.AddComponentParameter(11, "Fields", (RenderFragment)RenderFields);
        builder.AddComponentParameter(12, "Columns", (RenderFragment)RenderColumns);
        builder.CloseComponent();
    }

    /// <summary>
    /// The region around RenderTotals gives that helper its own sequence scope, so its numbers from
    /// 0 to 9 don't clash with this method's.
    /// </summary>
    private void RenderFields(RenderTreeBuilder builder)
    {
        builder.OpenComponent<YearBanner>(0);
        builder.AddComponentParameter(1, "Info", YearInfo);
        builder.CloseComponent();

        builder.OpenRegion(2);
        RenderTotals(builder);
        builder.CloseRegion();

        builder.OpenComponent<DxFormLayout>(3);
        builder.AddComponentParameter(4, "CssClass", "w-100 floating-form");
        builder.AddComponentParameter(5, "CaptionPosition", CaptionPosition.Vertical);
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)RenderFormItems);
        builder.CloseComponent();
    }

    /// <summary>
    /// Zero difference gives the success style and "balanced". Otherwise the absolute value is
    /// formatted, and the sign picks the wording: a positive difference means debits exceed
    /// credits.
    /// </summary>
    private void RenderTotals(RenderTreeBuilder builder)
    {
        var state = difference == 0 ? "alert alert-success" : "alert alert-warning";
        var summary = difference == 0
            ? "balanced"
            : $"difference {IndianCurrency.Format(Math.Abs(difference))} ({(difference > 0 ? "debits exceed credits" : "credits exceed debits")})";

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", state + " py-1 px-2 mb-2 small");
        builder.AddAttribute(2, "id", "openingTotals");
        builder.AddAttribute(3, "role", "status");
        builder.AddContent(4, "Debits ");
        builder.AddContent(5, IndianCurrency.Format(totalDebit));
        builder.AddContent(6, " - credits ");
        builder.AddContent(7, IndianCurrency.Format(totalCredit));
        builder.AddContent(8, " - ");
        builder.AddContent(9, summary);
        builder.CloseElement();
    }

    /// <summary>
    /// Each amount setter first writes the value and then calls the matching On...Changed, so the
    /// opposite side is cleared before the next render. The expression lambdas let validation
    /// messages find their property.
    /// </summary>
    private void RenderFormItems(RenderTreeBuilder builder)
    {
        RenderFormItem(builder, 0, "Opening No", 4, RenderSerialInput);
        RenderFormItem(builder, 1, "Account", 8, RenderHeadInput);
        RenderFormItem(builder, 2, "Debit", 4, input => RenderAmountInput(input, "openingDebitInput", Entity.Debit,
            value => { Entity.Debit = value; OnDebitChanged(); }, () => Entity.Debit));
        RenderFormItem(builder, 3, "Credit", 4, input => RenderAmountInput(input, "openingCreditInput", Entity.Credit,
            value => { Entity.Credit = value; OnCreditChanged(); }, () => Entity.Credit));
        RenderFormItem(builder, 4, "As On", 4, RenderDateInput);
    }

    /// <summary>
    /// Each item gets its own region keyed by sequence, so every content fragment can number from
    /// 0. The RenderFragment&lt;object&gt; ignores its context and always returns the same content.
    /// </summary>
    private static void RenderFormItem(RenderTreeBuilder builder, int sequence, string caption, int colSpan, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<DxFormLayoutItem>(0);
        builder.AddComponentParameter(1, "Caption", caption);
        builder.AddComponentParameter(2, "ColSpanMd", colSpan);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment<object>)(_ => content));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// The text box binds both ways to Entity.SerialNumber and uses the base page's SerialInputId.
    /// </summary>
    private void RenderSerialInput(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxTextBox>(0);
        builder.AddComponentParameter(1, "InputId", SerialInputId);
        builder.AddComponentParameter(2, "NullText", "#auto on save - or type one + Enter to open it");
        builder.AddComponentParameter(3, "Text", Entity.SerialNumber);
        builder.AddComponentParameter(4, "TextChanged",
            EventCallback.Factory.Create<string>(this, value => Entity.SerialNumber = value));
        builder.AddComponentParameter(5, "TextExpression", (Expression<Func<string>>)(() => Entity.SerialNumber));
        builder.CloseComponent();
    }

    /// <summary>
    /// The same expression is used for the combo and the ValidationMessage, so AccountHeadId errors
    /// show under the picker. The combo is disabled while editing, which locks an existing balance
    /// to its head. HeadChoices still includes that head so the disabled combo can show it.
    /// </summary>
    private void RenderHeadInput(RenderTreeBuilder builder)
    {
        Expression<Func<int>> headExpression = () => Entity.AccountHeadId;

        builder.OpenComponent<DxComboBox<AccountHead, int>>(0);
        builder.AddComponentParameter(1, "Data", HeadChoices);
        builder.AddComponentParameter(2, "TextFieldName", "Display");
        builder.AddComponentParameter(3, "ValueFieldName", "Id");
        builder.AddComponentParameter(4, "InputId", "openingHeadInput");
        builder.AddComponentParameter(5, "CssClass", "required-field");
        builder.AddComponentParameter(6, "NullText", "#pick the account");
        builder.AddComponentParameter(7, "Enabled", !IsEditing);
        builder.AddComponentParameter(8, "SearchMode", ListSearchMode.AutoSearch);
        builder.AddComponentParameter(9, "SearchTextParseMode", ListSearchTextParseMode.ExactMatch);
        builder.AddComponentParameter(10, "SearchFilterCondition", ListSearchFilterCondition.StartsWith);
        builder.AddComponentParameter(11, "Value", Entity.AccountHeadId);
        builder.AddComponentParameter(12, "ValueChanged",
            EventCallback.Factory.Create<int>(this, value => Entity.AccountHeadId = value));
        builder.AddComponentParameter(13, "ValueExpression", headExpression);
        builder.CloseComponent();

        builder.OpenComponent<ValidationMessage<int>>(14);
        builder.AddComponentParameter(15, "For", headExpression);
        builder.CloseComponent();
    }

    /// <summary>
    /// Amounts are limited to 0 through 9999999999999, so no value is negative; which side holds
    /// the amount carries the sign. Amounts display with two decimals.
    /// </summary>
    private void RenderAmountInput(RenderTreeBuilder builder, string inputId, decimal value,
        Action<decimal> setValue, Expression<Func<decimal>> valueExpression)
    {
        builder.OpenComponent<DxSpinEdit<decimal>>(0);
        builder.AddComponentParameter(1, "ShowSpinButtons", false);
        builder.AddComponentParameter(2, "MinValue", 0m);
        builder.AddComponentParameter(3, "MaxValue", 9999999999999m);
        builder.AddComponentParameter(4, "DisplayFormat", "N2");
        builder.AddComponentParameter(5, "InputId", inputId);
        builder.AddComponentParameter(6, "CssClass", "amount-field");
        builder.AddComponentParameter(7, "Value", value);
        builder.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<decimal>(this, setValue));
        builder.AddComponentParameter(9, "ValueExpression", valueExpression);
        builder.CloseComponent();

        builder.OpenComponent<ValidationMessage<decimal>>(10);
        builder.AddComponentParameter(11, "For", valueExpression);
        builder.CloseComponent();
    }

    /// <summary>
    /// The date is display-only. It shows YearStart as a short date, or nothing when YearStart is
    /// null, and is not bound to Entity.AsOfDate.
    /// </summary>
    private void RenderDateInput(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxTextBox>(0);
        builder.AddComponentParameter(1, "InputId", "openingDateInput");
        builder.AddComponentParameter(2, "ReadOnly", true);
        builder.AddComponentParameter(3, "ValidationEnabled", (bool?)false);
        builder.AddComponentParameter(4, "Text", YearStart?.ToString("d"));
        builder.CloseComponent();
    }

    /// <summary>
    /// Source uses a cell template so the grid shows SourceText labels. The last column has a blank
    /// caption, cannot be sorted and has no field name.
    /// </summary>
    private static void RenderColumns(RenderTreeBuilder builder)
    {
        RenderDataColumn(builder, 0, "SerialNumber", "Opening No", "110px");
        RenderDataColumn(builder, 1, "AccountHead.Code", "Code", "90px");

        builder.OpenComponent<DxGridDataColumn>(2);
        builder.AddComponentParameter(3, "FieldName", "AccountHead.Name");
        builder.AddComponentParameter(4, "Caption", "Account");
        builder.AddComponentParameter(5, "MinWidth", 180);
        builder.CloseComponent();

        RenderAmountColumn(builder, 6, "Debit");
        RenderAmountColumn(builder, 7, "Credit");

        builder.OpenComponent<DxGridDataColumn>(8);
        builder.AddComponentParameter(9, "FieldName", "Source");
        builder.AddComponentParameter(10, "Width", "120px");
        // DataItem is cast to OpeningBalance, which holds only while the grid's rows come from
        // Query.
        builder.AddComponentParameter(11, "CellDisplayTemplate",
            (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context => cell =>
                cell.AddContent(0, SourceText(((OpeningBalance)context.DataItem).Source))));
        builder.CloseComponent();

        builder.OpenComponent<AuditColumns>(12);
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(13);
        builder.AddComponentParameter(14, "Caption", " ");
        builder.AddComponentParameter(15, "Width", "64px");
        builder.AddComponentParameter(16, "AllowSort", (bool?)false);
        builder.CloseComponent();
    }

    private static void RenderDataColumn(RenderTreeBuilder builder, int sequence, string fieldName, string caption, string width)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<DxGridDataColumn>(0);
        builder.AddComponentParameter(1, "FieldName", fieldName);
        builder.AddComponentParameter(2, "Caption", caption);
        builder.AddComponentParameter(3, "Width", width);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private static void RenderAmountColumn(RenderTreeBuilder builder, int sequence, string fieldName)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<AmountColumn>(0);
        builder.AddComponentParameter(1, "FieldName", fieldName);
        builder.AddComponentParameter(2, "Width", "130px");
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Only CarriedForward gets a spaced label; every other value shows its enum name.
    /// </summary>
    private static string SourceText(OpeningBalanceSource source) =>
        source == OpeningBalanceSource.CarriedForward ? "Carried forward" : source.ToString();

    /// <summary>
    /// The page's class attribute uses this nested type to take its render mode from
    /// RenderModes.InteractiveNoPrerender.
    /// </summary>
    private sealed class NoPrerenderRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
    }
}
