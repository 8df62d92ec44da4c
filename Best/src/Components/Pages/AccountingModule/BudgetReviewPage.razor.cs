/*
 * Shows a budget review for the accounting year up to a chosen date: five summary cards, a grid of
 * allocations with how much of each is used, and a grid of accounts that were spent on with no
 * allocation. The render tree is built by hand in BuildRenderTree, which reads everything from the
 * review field. OnStart sets asOn to today, and LoadDataAsync fills review from
 * Budgets.ReviewAsync for that date. Picking a new date, or refreshing either grid, calls
 * LoadAsync to fetch the review again. A page that is not Enabled shows only not-found content,
 * and a missing year shows only a banner.
 */
using System.Linq.Expressions;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Accounting.Models;
using Accounting.Services;
using Best.Controls;
using Best.Core.Components;
using Best.Core.Components.Entry;
using Best.Core.Components.Layout;
using Best.Core.Components.Pages;

namespace Best.Components.Pages.AccountingModule;

/// <summary>
/// The page needs the "PageAccess" policy and runs interactively without prerendering, through the
/// nested NoPrerenderModeAttribute at the end of the class.
/// </summary>
[Authorize(Policy = "PageAccess")]
[Route("/accounting/budget-review")]
[BudgetReviewPage.NoPrerenderMode]
public class BudgetReviewPage : AccountingViewPage
{
    /// <summary>
    /// Null until the first load finishes; while it is null the page shows a skeleton instead of
    /// the cards and grids.
    /// </summary>
    BudgetReview? review;
    /// <summary>
    /// The date the review runs to. It is passed to Budgets.ReviewAsync and bound two-way to the
    /// date editor.
    /// </summary>
    DateTime asOn;

    /// <summary>
    /// The literal sequence numbers let Blazor's diff match frames between renders. Each source
    /// position keeps its own number, so new frames should get unused numbers rather than
    /// renumbering the others.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Returning before the outer div is opened at 44 keeps the builder balanced, because only
        // the normal path reaches the CloseElement at 355.
        if (!Enabled)
        {
            builder.OpenComponent<NotFoundContent>(0);
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<PageTitle>(1);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(title => title.AddContent(3, "Budget Review")));
        builder.CloseComponent();
        builder.OpenComponent<PageHeader>(5);
        builder.AddComponentParameter(6, "Title", "Budget Review");
        builder.CloseComponent();
        builder.OpenComponent<AccountingHeaderBand>(8);
        builder.CloseComponent();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "p-3");
        builder.AddAttribute(12, "id", "budgetReview");
        // With no year there is nothing to review, so only the missing-year banner renders and the
        // date row and cards are skipped.
        if (NoYear)
        {
            builder.OpenComponent<YearBanner>(13);
            builder.AddComponentParameter(14, "Missing", true);
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<YearBanner>(15);
            builder.AddComponentParameter(16, "Info", YearInfo);
            builder.CloseComponent();

            // The date the review runs to, and the way to the allocations.
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "d-flex align-items-end gap-3 flex-wrap mb-3");
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "style", "width: 180px;");
            // The label's for value must match the InputId given to the date editor at 66, so
            // changing one means changing the other.
            builder.AddMarkupContent(22, "<label class=\"form-label mb-1 small\" for=\"budgetReviewAsOnInput\">As on</label>");
            builder.OpenComponent<AppDateEdit<DateTime>>(23);
            builder.AddComponentParameter(24, "InputId", "budgetReviewAsOnInput");
            builder.AddComponentParameter(25, "Compact", (bool?)true);
            builder.AddComponentParameter(26, "Date", asOn);
            // asOn is set before LoadAsync runs so that the reload asks for the review at the
            // newly picked date.
            builder.AddComponentParameter(27, "DateChanged", EventCallback.Factory.Create<DateTime>(this, async value =>
            {
                asOn = value;
                await LoadAsync();
            }));
            // The expression names the same asOn field as Date and DateChanged, completing the
            // binding that the editor's parameters expect.
            builder.AddComponentParameter(28, "DateExpression", (Expression<Func<DateTime>>)(() => asOn));
            builder.CloseComponent();
            builder.CloseElement();
            builder.OpenComponent<DxButton>(30);
            builder.AddComponentParameter(31, "Text", "Budgets");
            builder.AddComponentParameter(32, "RenderStyle", ButtonRenderStyle.Info);
            builder.AddComponentParameter(33, "RenderStyleMode", ButtonRenderStyleMode.Outline);
            builder.AddComponentParameter(34, "NavigateUrl", "/accounting/budgets");
            builder.AddComponentParameter(35, "Id", "budgetReviewEdit");
            builder.AddComponentParameter(36, "title", "Add or change the allocations");
            builder.CloseComponent();
            builder.CloseElement();

            // The skeleton covers both a load in progress and the gap before the first review
            // arrives, so none of the code below ever reads a null review.
            if (Loading || review is null)
            {
                builder.OpenComponent<Skeleton>(37);
                builder.AddComponentParameter(38, "Kind", Skeleton.SkeletonKind.Cards);
                builder.AddComponentParameter(39, "Count", 1);
                builder.CloseComponent();
            }
            else
            {
                builder.OpenElement(40, "div");
                builder.AddAttribute(41, "class", "mgmt-grid mb-3");
                builder.AddAttribute(42, "id", "budgetReviewCards");

                builder.OpenElement(43, "div");
                builder.AddAttribute(44, "class", "mgmt-card");
                builder.AddAttribute(45, "id", "budgetCardIncome");
                builder.AddMarkupContent(46, "<span class=\"mgmt-head\"><span class=\"mgmt-label\">Income so far</span></span>");
                builder.OpenElement(47, "strong");
                builder.AddAttribute(48, "class", "mgmt-value mgmt-good");
                // N2 gives two decimals with group separators in the current culture, for example
                // 12345.6 shows as 12,345.60 under an English culture.
                builder.AddContent(49, review.Income.ToString("N2"));
                builder.CloseElement();
                builder.OpenElement(51, "span");
                builder.AddAttribute(52, "class", "mgmt-sub");
                // Only a positive target is shown, so a target of zero or less reads as "no income
                // target set".
                builder.AddContent(53, review.IncomeTarget > 0m ? $"target for the year {review.IncomeTarget:N2}" : "no income target set");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(55, "div");
                builder.AddAttribute(56, "class", "mgmt-card");
                builder.AddAttribute(57, "id", "budgetCardExpense");
                builder.AddMarkupContent(58, "<span class=\"mgmt-head\"><span class=\"mgmt-label\">Expenses so far</span></span>");
                builder.OpenElement(59, "strong");
                builder.AddAttribute(60, "class", "mgmt-value");
                builder.AddContent(61, review.Expense.ToString("N2"));
                builder.CloseElement();
                builder.OpenElement(63, "span");
                builder.AddAttribute(64, "class", "mgmt-sub");
                // As with income, an allocation of zero or less shows "no funds allocated yet".
                builder.AddContent(65, review.ExpenseAllocated > 0m ? $"allocated for the year {review.ExpenseAllocated:N2}" : "no funds allocated yet");
                builder.CloseElement();
                builder.CloseElement();

                // Zero counts as a surplus, so an exact break-even shows "Surplus" with the good
                // style.
                var surplus = review.Surplus >= 0m;
                builder.OpenElement(67, "div");
                builder.AddAttribute(68, "class", "mgmt-card");
                builder.AddAttribute(69, "id", "budgetCardSurplus");
                builder.OpenElement(70, "span");
                builder.AddAttribute(71, "class", "mgmt-head");
                builder.OpenElement(72, "span");
                builder.AddAttribute(73, "class", "mgmt-label");
                builder.AddContent(74, surplus ? "Surplus" : "Deficit");
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(76, "strong");
                builder.AddAttribute(77, "class", "mgmt-value " + (surplus ? "mgmt-good" : "mgmt-bad"));
                // The sign is carried by the label instead of the number, so a Surplus of -1200
                // shows "Deficit" and 1,200.00 in the bad style.
                builder.AddContent(78, Math.Abs(review.Surplus).ToString("N2"));
                builder.CloseElement();
                builder.OpenElement(80, "span");
                builder.AddAttribute(81, "class", "mgmt-sub");
                builder.AddContent(82, "income less expenses, by the books");
                // The planned figure is appended only when there are allocation rows. With none,
                // an empty string is added and the line ends after "by the books".
                builder.AddContent(83, review.Rows.Count > 0
                    ? $" - the plan is {(review.PlannedSurplus >= 0m ? "a surplus" : "a deficit")} of {Math.Abs(review.PlannedSurplus):N2}"
                    : string.Empty);
                builder.CloseElement();
                builder.CloseElement();

                var allocated = review.ExpenseAllocated;
                builder.OpenElement(85, "div");
                builder.AddAttribute(86, "class", "mgmt-card");
                builder.AddAttribute(87, "id", "budgetCardFunds");
                builder.AddMarkupContent(88, "<span class=\"mgmt-head\"><span class=\"mgmt-label\">Funds used</span></span>");
                builder.OpenElement(89, "strong");
                // The bad style applies only when use goes past a positive allocation. Otherwise
                // null is appended, and the class becomes "mgmt-value " with a trailing space.
                builder.AddAttribute(90, "class", "mgmt-value " + (review.ExpenseUsed > allocated && allocated > 0m ? "mgmt-bad" : null));
                builder.AddContent(91, review.ExpenseUsed.ToString("N2"));
                builder.CloseElement();
                builder.OpenElement(93, "span");
                builder.AddAttribute(94, "class", "mgmt-sub");
                // The allocated > 0 test also keeps the decimal division from running on zero,
                // which would throw. Example: used 750 of 1000 gives "75% of what is allocated -
                // 250.00 left", and used 1100 gives "110%" and "-100.00 left".
                builder.AddContent(95, allocated > 0m
                    ? $"{review.ExpenseUsed * 100m / allocated:0.#}% of what is allocated - {allocated - review.ExpenseUsed:N2} left"
                    : "allocate funds under Budgets");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(97, "div");
                builder.AddAttribute(98, "class", "mgmt-card");
                builder.AddAttribute(99, "id", "budgetCardOver");
                builder.AddMarkupContent(100, "<span class=\"mgmt-head\"><span class=\"mgmt-label\">Over their allocation</span></span>");
                builder.OpenElement(101, "strong");
                // overCount is counted afresh on each render from review.Rows, so the card follows
                // whatever the last load returned. No over-spent rows gives the good style.
                builder.AddAttribute(102, "class", "mgmt-value " + (overCount > 0 ? "mgmt-bad" : "mgmt-good"));
                builder.AddContent(103, overCount);
                builder.CloseElement();
                builder.OpenElement(105, "span");
                builder.AddAttribute(106, "class", "mgmt-sub");
                // The sub-line joins three pieces of content: the Watch count, fixed text, and the
                // number of unbudgeted accounts.
                builder.AddContent(107, watchCount);
                builder.AddContent(108, " running ahead of the year - ");
                builder.AddContent(109, review.Unbudgeted.Count);
                builder.AddContent(110, " account(s) spent with no allocation");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();

                builder.AddMarkupContent(111, "<div class=\"mb-2\"><strong>Allocations and their use</strong></div>");
                // An empty Rows list gets an empty state pointing to Budgets, not an empty grid.
                if (review.Rows.Count == 0)
                {
                    builder.OpenComponent<EmptyState>(112);
                    builder.AddComponentParameter(113, "Text", "No funds are allocated for this year yet - add them under Budgets.");
                    builder.AddComponentParameter(114, "Id", "budgetReviewEmpty");
                    builder.CloseComponent();
                }
                else
                {
                    builder.OpenComponent<StandardGrid<BudgetUseRow>>(115);
                    builder.AddComponentParameter(116, "Items", review.Rows);
                    // Refreshing reloads the whole review at the current asOn, so the cards update
                    // along with the grid.
                    builder.AddComponentParameter(117, "OnRefresh", EventCallback.Factory.Create(this, LoadAsync));
                    builder.AddComponentParameter(118, "FocusedRowEnabled", false);
                    // Builds one text per row from code, account, module and cost centre, handed
                    // to the grid as its SearchText.
                    builder.AddComponentParameter(119, "SearchText", (Func<BudgetUseRow, string>)(r => $"{r.Code} {r.Account} {r.Module} {r.CostCentre}"));
                    builder.AddAttribute(120, "Columns", (RenderFragment)(columns =>
                    {
                        // This column has no FieldName; its text comes only from the template, and
                        // sorting is turned off for it.
                        columns.OpenComponent<DxGridDataColumn>(121);
                        columns.AddComponentParameter(122, "VisibleIndex", 0);
                        columns.AddComponentParameter(123, "Caption", "Account");
                        columns.AddComponentParameter(124, "MinWidth", 220);
                        columns.AddComponentParameter(125, "AllowSort", (bool?)false);
                        columns.AddAttribute(126, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(cell => content =>
                        {
                            // DataItem is typed as object. The cast holds because this grid's
                            // Items are review.Rows, a collection of BudgetUseRow.
                            var row = (BudgetUseRow)cell.DataItem;
                            content.AddContent(127, row.Code);
                            content.AddContent(128, " - ");
                            content.AddContent(129, row.Account);
                        }));
                        columns.CloseComponent();

                        columns.OpenComponent<DxGridDataColumn>(131);
                        columns.AddComponentParameter(132, "VisibleIndex", 1);
                        columns.AddComponentParameter(133, "Caption", "For");
                        columns.AddComponentParameter(134, "Width", "90px");
                        columns.AddComponentParameter(135, "AllowSort", (bool?)false);
                        // The IsIncome flag alone picks the label; any row that is not income
                        // shows "Expense".
                        columns.AddAttribute(136, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(cell => content =>
                            content.AddContent(137, ((BudgetUseRow)cell.DataItem).IsIncome ? "Income" : "Expense")));
                        columns.CloseComponent();

                        columns.OpenComponent<DxGridDataColumn>(139);
                        columns.AddComponentParameter(140, "VisibleIndex", 2);
                        // FieldName is matched by name against a BudgetUseRow property. Because it
                        // is a string, renaming the property is not caught at compile time, and
                        // the same holds for the other FieldName columns.
                        columns.AddComponentParameter(141, "FieldName", "Module");
                        columns.AddComponentParameter(142, "Width", "200px");
                        columns.CloseComponent();

                        columns.OpenComponent<DxGridDataColumn>(144);
                        columns.AddComponentParameter(145, "VisibleIndex", 3);
                        columns.AddComponentParameter(146, "FieldName", "CostCentre");
                        columns.AddComponentParameter(147, "Caption", "Cost centre");
                        columns.AddComponentParameter(148, "Width", "140px");
                        columns.CloseComponent();

                        columns.OpenComponent<AmountColumn>(150);
                        columns.AddComponentParameter(151, "VisibleIndex", 4);
                        columns.AddComponentParameter(152, "FieldName", "Allocated");
                        columns.AddComponentParameter(153, "Width", "130px");
                        columns.CloseComponent();

                        columns.OpenComponent<AmountColumn>(155);
                        columns.AddComponentParameter(156, "VisibleIndex", 5);
                        columns.AddComponentParameter(157, "FieldName", "Used");
                        // The same Used column holds spending for expense rows and receipts for
                        // income rows, hence the combined caption.
                        columns.AddComponentParameter(158, "Caption", "Used / received");
                        columns.AddComponentParameter(159, "Width", "140px");
                        columns.CloseComponent();

                        columns.OpenComponent<AmountColumn>(161);
                        columns.AddComponentParameter(162, "VisibleIndex", 6);
                        columns.AddComponentParameter(163, "FieldName", "Remaining");
                        columns.AddComponentParameter(164, "Width", "130px");
                        columns.CloseComponent();

                        columns.OpenComponent<DxGridDataColumn>(166);
                        columns.AddComponentParameter(167, "VisibleIndex", 7);
                        columns.AddComponentParameter(168, "Caption", "Use");
                        columns.AddComponentParameter(169, "Width", "170px");
                        columns.AddComponentParameter(170, "AllowSort", (bool?)false);
                        columns.AddAttribute(171, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(cell => content =>
                        {
                            var row = (BudgetUseRow)cell.DataItem;
                            content.OpenComponent<DxProgressBar>(172);
                            // The bar is capped at 100 while the label beside it shows the real
                            // figure, so a row at 130 percent shows a full bar with "130%".
                            content.AddComponentParameter(173, "Value", (double)Math.Min(row.Percent, 100m));
                            content.AddComponentParameter(174, "MinValue", 0d);
                            content.AddComponentParameter(175, "MaxValue", 100d);
                            content.AddComponentParameter(176, "SizeMode", (SizeMode?)SizeMode.Small);
                            content.AddComponentParameter(177, "ShowLabel", false);
                            // The state's enum name is lowercased into a class, so
                            // BudgetState.Over gives "budget-bar budget-over".
                            content.AddComponentParameter(178, "CssClass", "budget-bar budget-" + row.State.ToString().ToLowerInvariant());
                            content.CloseComponent();
                            content.OpenElement(180, "span");
                            content.AddAttribute(181, "class", "small");
                            content.AddContent(182, row.Percent.ToString("0.#"));
                            content.AddContent(183, "%");
                            content.CloseElement();
                        }));
                        columns.CloseComponent();

                        columns.OpenComponent<DxGridDataColumn>(185);
                        columns.AddComponentParameter(186, "VisibleIndex", 8);
                        columns.AddComponentParameter(187, "Caption", "Indication");
                        columns.AddComponentParameter(188, "MinWidth", 260);
                        columns.AddComponentParameter(189, "AllowSort", (bool?)false);
                        columns.AddAttribute(190, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(cell => content =>
                        {
                            var row = (BudgetUseRow)cell.DataItem;
                            content.OpenComponent<StatusBadge>(191);
                            // The badge colour comes from ToneOf, and its text is the row's own
                            // Indication.
                            content.AddComponentParameter(192, "Tone", ToneOf(row.State));
                            content.AddComponentParameter(193, "Text", row.Indication);
                            content.CloseComponent();
                        }));
                        columns.CloseComponent();
                    }));
                    builder.CloseComponent();
                }

                builder.AddMarkupContent(194, "<div class=\"mt-4 mb-2\"><strong>Spent with no allocation</strong></div>");
                // No unbudgeted accounts shows a reassuring empty state, not an empty grid.
                if (review.Unbudgeted.Count == 0)
                {
                    builder.OpenComponent<EmptyState>(195);
                    builder.AddComponentParameter(196, "Text", "Every expense so far is on an account that has an allocation.");
                    builder.AddComponentParameter(197, "Id", "budgetReviewUnbudgetedEmpty");
                    builder.CloseComponent();
                }
                else
                {
                    // The second grid lists ModuleAccountRow items from review.Unbudgeted and
                    // reloads the same way as the allocation grid.
                    builder.OpenComponent<StandardGrid<ModuleAccountRow>>(198);
                    builder.AddComponentParameter(199, "Items", review.Unbudgeted);
                    builder.AddComponentParameter(200, "OnRefresh", EventCallback.Factory.Create(this, LoadAsync));
                    builder.AddComponentParameter(201, "FocusedRowEnabled", false);
                    // Search text here is code, account and module name, as this row type has no
                    // cost centre.
                    builder.AddComponentParameter(202, "SearchText", (Func<ModuleAccountRow, string>)(r => $"{r.Code} {r.Account} {r.ModuleName}"));
                    builder.AddAttribute(203, "Columns", (RenderFragment)(columns =>
                    {
                        columns.OpenComponent<DxGridDataColumn>(204);
                        columns.AddComponentParameter(205, "VisibleIndex", 0);
                        columns.AddComponentParameter(206, "FieldName", "Code");
                        columns.AddComponentParameter(207, "Width", "100px");
                        columns.CloseComponent();

                        columns.OpenComponent<DxGridDataColumn>(209);
                        columns.AddComponentParameter(210, "VisibleIndex", 1);
                        columns.AddComponentParameter(211, "FieldName", "Account");
                        columns.AddComponentParameter(212, "MinWidth", 220);
                        columns.CloseComponent();

                        columns.OpenComponent<DxGridDataColumn>(214);
                        columns.AddComponentParameter(215, "VisibleIndex", 2);
                        columns.AddComponentParameter(216, "FieldName", "ModuleName");
                        columns.AddComponentParameter(217, "Caption", "Module");
                        columns.AddComponentParameter(218, "Width", "230px");
                        columns.CloseComponent();

                        columns.OpenComponent<DxGridDataColumn>(220);
                        columns.AddComponentParameter(221, "VisibleIndex", 3);
                        // Kind is shown as a plain field column and keeps the grid's default
                        // sorting.
                        columns.AddComponentParameter(222, "FieldName", "Kind");
                        columns.AddComponentParameter(223, "Width", "160px");
                        columns.CloseComponent();

                        columns.OpenComponent<AmountColumn>(225);
                        columns.AddComponentParameter(226, "VisibleIndex", 4);
                        columns.AddComponentParameter(227, "FieldName", "Amount");
                        columns.AddComponentParameter(228, "Caption", "Spent");
                        columns.AddComponentParameter(229, "Width", "140px");
                        columns.CloseComponent();
                    }));
                    builder.CloseComponent();
                }
            }
        }
        // Closes the p-3 div opened at 44, which both the missing-year and normal branches render
        // inside.
        builder.CloseElement();
    }

    // The over-spent and approaching-the-allocation lines, for the cards.
    int overCount => review?.Rows.Count(r => r.State == BudgetState.Over) ?? 0;
    /// <summary>
    /// Like overCount, this returns 0 when no review is loaded and recounts the rows on each
    /// access.
    /// </summary>
    int watchCount => review?.Rows.Count(r => r.State == BudgetState.Watch) ?? 0;

    /// <summary>
    /// The first review therefore runs to today until the user picks another date.
    /// </summary>
    protected override void OnStart() => asOn = Today;

    /// <summary>
    /// Replaces review as a whole with the result for asOn. This runs against the context the base
    /// page supplies, and the render reads only this field.
    /// </summary>
    protected override async Task LoadDataAsync(Accounting.Data.AccountingDbContext context) =>
        review = await Budgets.ReviewAsync(context, asOn);

    /// <summary>
    /// Over maps to danger, Watch to warning and NotStarted to info. Every other state, including
    /// any added later, falls to Muted.
    /// </summary>
    static BadgeTone ToneOf(BudgetState state) => state switch
    {
        BudgetState.Over => BadgeTone.Danger,
        BudgetState.Watch => BadgeTone.Warn,
        BudgetState.NotStarted => BadgeTone.Info,
        _ => BadgeTone.Muted,
    };

    /// <summary>
    /// A render-mode attribute whose Mode is RenderModes.InteractiveNoPrerender. Nesting it here
    /// lets the class attribute refer to it as BudgetReviewPage.NoPrerenderMode.
    /// </summary>
    sealed class NoPrerenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
    }
}
