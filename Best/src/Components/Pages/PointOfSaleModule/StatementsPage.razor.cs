/*
 * Shows the account of one customer or supplier between two days as a grid of debits, credits and
 * running balance, with totals and a link to a printable version. The query string seeds the kind,
 * party and days once in OnInitializedAsync. After that, each change in the filter bar updates a
 * field and calls the inherited LoadAsync. LoadDataAsync, which receives a database context, loads
 * both party lists on its first run and rebuilds the statement and grid rows on every run.
 * BuildRenderTree draws one of three states from the Loading flag and the statement field: a
 * skeleton, a prompt to pick a party, or the grid.
 */
using System.Linq.Expressions;
using Best.Components;
using Best.Controls;
using Best.Core.Components;
using Best.Core.Components.Entry;
using Best.Core.Components.Layout;
using Best.Core.Components.Pages;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using PointOfSale.Data;
using PointOfSale.Models;
using PointOfSale.Services;

namespace Best.Components.Pages.PointOfSaleModule
{
    /// <summary>
    /// The account of a party (a customer or a supplier) between two days: the opening
    /// balance, then every document as a debit or a credit with the running balance.
    /// </summary>
    [Authorize(Policy = "PageAccess")]
    [Route("/point-of-sale/statements")]
    [StatementsPage.InteractiveNoPrerenderAttribute]
    public class StatementsPage : PosViewPage
    {
        /// <summary>The kind of statement, customer or supplier. Also through the address.</summary>
        [SupplyParameterFromQuery(Name = "kind")]
        public string? KindText { get; set; }

        /// <summary>THE PARTY itself. THROUGH THE ADDRESS, so a statement's own printed page can open straight on it.</summary>
        [SupplyParameterFromQuery(Name = "party")]
        public int? PartyParameter { get; set; }

        /// <summary>WHEN IT STARTS. A DAY.</summary>
        [SupplyParameterFromQuery(Name = "from")]
        public string? FromText { get; set; }

        /// <summary>WHEN IT ENDS.</summary>
        [SupplyParameterFromQuery(Name = "to")]
        public string? ToText { get; set; }

        /// <summary>Every customer, for the box.</summary>
        private List<PartyChoice> customers = [];

        /// <summary>Every supplier, for the box.</summary>
        private List<PartyChoice> suppliers = [];

        /// <summary>The parties shown, by the kind of statement that is chosen.</summary>
        private IEnumerable<PartyChoice> PartyChoices => kind == PosPartyKind.Customer ? customers : suppliers;

        /// <summary>The caption of the closing balance, by the kind of statement that is chosen.</summary>
        private string ClosingCaption => kind == PosPartyKind.Customer ? "Owes at the end" : "Owed at the end";

        /// <summary>The choices a kind of statement can be asked on.</summary>
        private static readonly KindChoice[] KindChoices =
        [
            new(PosPartyKind.Customer, "Customer"),
            new(PosPartyKind.Supplier, "Supplier"),
        ];

        /// <summary>A kind of statement, to show as a choice by NAME.</summary>
        public sealed record KindChoice(PosPartyKind Value, string Text);

        /// <summary>A party, to show as a choice by NAME.</summary>
        public sealed record PartyChoice(int Id, string Display);

        /// <summary>What the grid shows, one LINE OF THE ACCOUNT at a time.</summary>
        public sealed record Row(
            DateTime Date, string Number, string What, decimal Debit, decimal Credit, decimal Balance);

        /// <summary>
        /// Starts as Customer. Whenever the kind changes, partyId is cleared, because a party id
        /// only has meaning within its own list.
        /// </summary>
        private PosPartyKind kind = PosPartyKind.Customer;
        /// <summary>
        /// 0 means no party is chosen. LoadDataAsync treats any value of 0 or below as no party and
        /// leaves statement null.
        /// </summary>
        private int partyId;
        /// <summary>
        /// The first and last day asked for. OnInitializedAsync sets them, and each date box
        /// changes one and reloads.
        /// </summary>
        private DateTime from;
        private DateTime to;
        /// <summary>
        /// Rebuilt from the statement on every load, with the opening balance as the first row. It
        /// is empty when there is no statement.
        /// </summary>
        private List<Row> rows = [];
        /// <summary>
        /// Null means nothing is chosen yet. While it is null, the Print button is disabled, the
        /// totals are hidden and the empty prompt shows instead of the grid.
        /// </summary>
        private PosStatement? statement;
        /// <summary>
        /// Keeps the customer and supplier lists to a single query each for the life of the page,
        /// however often the statement reloads.
        /// </summary>
        private bool partiesLoaded;

        /// <summary>
        /// The sequence numbers are fixed literals that stay the same from one render to the next,
        /// so Blazor can match old and new frames when it diffs.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // When the inherited Enabled flag is off, the page renders only NotFoundContent and
            // returns, so none of the filter bar or grid exists.
            if (!Enabled)
            {
                builder.OpenComponent<NotFoundContent>(0);
                builder.CloseComponent();
                return;
            }

            builder.OpenComponent<PageTitle>(1);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(title => title.AddContent(3, "Statements")));
            builder.CloseComponent();

            builder.OpenComponent<PageHeader>(4);
            builder.AddComponentParameter(5, "Title", "Statements");
            builder.CloseComponent();

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "p-3");
            builder.AddAttribute(8, "id", "posStatements");

            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "d-flex align-items-end gap-3 flex-wrap mb-2");
            builder.AddAttribute(11, "id", "posStatementFilterBar");

            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "style", "width: 170px;");
            builder.AddMarkupContent(14, "<label class=\"form-label mb-1 small\" for=\"statementKindInput\">Statement of a</label>");
            builder.OpenComponent<DxComboBox<KindChoice, PosPartyKind>>(15);
            builder.AddComponentParameter(16, "Data", (IEnumerable<KindChoice>)KindChoices);
            builder.AddComponentParameter(17, "TextFieldName", "Text");
            builder.AddComponentParameter(18, "ValueFieldName", "Value");
            builder.AddComponentParameter(19, "Value", kind);
            // A plain callback is used rather than a two-way binding, so a new kind also clears
            // the party and reloads through KindChangedAsync.
            builder.AddComponentParameter(20, "ValueChanged", EventCallback.Factory.Create<PosPartyKind>(this, KindChangedAsync));
            builder.AddComponentParameter(21, "InputId", "statementKindInput");
            builder.AddComponentParameter(22, "ValidationEnabled", (bool?)false);
            builder.AddComponentParameter(23, "SearchMode", ListSearchMode.AutoSearch);
            builder.AddComponentParameter(24, "SearchFilterCondition", ListSearchFilterCondition.Contains);
            builder.AddComponentParameter(25, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Auto);
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "style", "min-width: 320px;");
            builder.OpenElement(28, "label");
            builder.AddAttribute(29, "class", "form-label mb-1 small");
            builder.AddAttribute(30, "for", "statementPartyInput");
            builder.AddContent(31, kind == PosPartyKind.Customer ? "Customer" : "Supplier");
            builder.CloseElement();
            builder.OpenComponent<DxComboBox<PartyChoice, int>>(32);
            // PartyChoices follows the current kind, so switching the kind swaps the whole list
            // shown in this box.
            builder.AddComponentParameter(33, "Data", PartyChoices);
            builder.AddComponentParameter(34, "TextFieldName", "Display");
            builder.AddComponentParameter(35, "ValueFieldName", "Id");
            builder.AddComponentParameter(36, "Value", partyId);
            // Clearing the box hands back the default int, 0. PartyChangedAsync stores that, and
            // the reload then yields no statement, which brings back the empty prompt.
            builder.AddComponentParameter(37, "ValueChanged", EventCallback.Factory.Create<int>(this, PartyChangedAsync));
            builder.AddComponentParameter(38, "InputId", "statementPartyInput");
            builder.AddComponentParameter(39, "ValidationEnabled", (bool?)false);
            builder.AddComponentParameter(40, "CssClass", "required-field");
            builder.AddComponentParameter(41, "NullText",
                kind == PosPartyKind.Customer ? "#type the customer's name" : "#type the supplier's name");
            builder.AddComponentParameter(42, "FilteringMode", DataGridFilteringMode.Contains);
            builder.AddComponentParameter(43, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Auto);
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "style", "width: 160px;");
            builder.AddMarkupContent(46, "<label class=\"form-label mb-1 small\" for=\"statementFromInput\">From</label>");
            builder.OpenComponent<AppDateEdit<DateTime>>(47);
            builder.AddComponentParameter(48, "InputId", "statementFromInput");
            builder.AddComponentParameter(49, "Required", (bool?)true);
            builder.AddComponentParameter(50, "Date", from);
            builder.AddComponentParameter(51, "DateChanged", EventCallback.Factory.Create<DateTime>(this, async value =>
            {
                // The new day is stored before the reload, so LoadDataAsync asks for the statement
                // with it.
                from = value;
                await LoadAsync();
            }));
            // The expression tells the date edit which field it is editing, which Blazor input
            // components use to identify the field.
            builder.AddComponentParameter(52, "DateExpression", (Expression<Func<DateTime>>)(() => from));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "style", "width: 160px;");
            builder.AddMarkupContent(55, "<label class=\"form-label mb-1 small\" for=\"statementToInput\">To</label>");
            builder.OpenComponent<AppDateEdit<DateTime>>(56);
            builder.AddComponentParameter(57, "InputId", "statementToInput");
            builder.AddComponentParameter(58, "Required", (bool?)true);
            // The To picker only offers days on or after the current From. From itself has no
            // limit set against To.
            builder.AddComponentParameter(59, "MinDate", (DateTime?)from);
            builder.AddComponentParameter(60, "Date", to);
            builder.AddComponentParameter(61, "DateChanged", EventCallback.Factory.Create<DateTime>(this, async value =>
            {
                to = value;
                await LoadAsync();
            }));
            builder.AddComponentParameter(62, "DateExpression", (Expression<Func<DateTime>>)(() => to));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenComponent<DxButton>(63);
            builder.AddComponentParameter(64, "Text", "Print");
            builder.AddComponentParameter(65, "RenderStyle", ButtonRenderStyle.Secondary);
            builder.AddComponentParameter(66, "RenderStyleMode", ButtonRenderStyleMode.Outline);
            builder.AddComponentParameter(67, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, Print));
            // Print is only enabled once a statement is loaded. Print still checks for null
            // itself, because the callback could run after the statement has been cleared.
            builder.AddComponentParameter(68, "Enabled", statement != null);
            builder.AddComponentParameter(69, "Id", "statementPrint");
            builder.AddComponentParameter(70, "title", "Preview and print the statement");
            builder.CloseComponent();

            // The totals come straight from the loaded statement, not from summing the grid rows.
            if (statement != null)
            {
                builder.OpenElement(71, "div");
                builder.AddAttribute(72, "class", "ms-auto d-flex gap-4 small flex-wrap");
                builder.AddAttribute(73, "id", "posStatementTotals");

                builder.OpenElement(74, "span");
                builder.AddContent(75, "Opening: ");
                builder.OpenElement(76, "strong");
                // N2 formats with the current culture, with group separators and two decimals. For
                // example, 1234.5 shows as 1,234.50 under an English culture.
                builder.AddContent(77, statement.Opening.ToString("N2"));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(78, "span");
                builder.AddContent(79, "Debit: ");
                builder.OpenElement(80, "strong");
                builder.AddContent(81, statement.TotalDebit.ToString("N2"));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(82, "span");
                builder.AddContent(83, "Credit: ");
                builder.OpenElement(84, "strong");
                builder.AddContent(85, statement.TotalCredit.ToString("N2"));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(86, "span");
                builder.AddContent(87, ClosingCaption);
                builder.AddContent(88, ": ");
                builder.OpenElement(89, "strong");
                // Only a customer who still owes something is shown in red. For example, a closing
                // of 150.00 on a customer statement gets text-danger, and the same figure on a
                // supplier statement gets no class. A null value makes Blazor leave the attribute
                // out.
                builder.AddAttribute(90, "class",
                    statement.Closing > 0m && kind == PosPartyKind.Customer ? "text-danger" : null);
                builder.AddAttribute(91, "id", "posStatementClosing");
                builder.AddContent(92, statement.Closing.ToString("N2"));
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.CloseElement();

            // Loading comes from the base page and takes precedence. The prompt and the grid are
            // only chosen once it is false.
            if (Loading)
            {
                builder.OpenComponent<Skeleton>(93);
                builder.AddComponentParameter(94, "Kind", Skeleton.SkeletonKind.Table);
                builder.AddComponentParameter(95, "Count", 1);
                builder.CloseComponent();
            }
            else if (statement == null)
            {
                builder.OpenComponent<EmptyState>(96);
                builder.AddComponentParameter(97, "Text",
                    kind == PosPartyKind.Customer
                        ? "Pick a customer to see the account."
                        : "Pick a supplier to see the account.");
                builder.AddComponentParameter(98, "Id", "posStatementPick");
                builder.CloseComponent();
            }
            else
            {
                builder.OpenElement(99, "p");
                builder.AddAttribute(100, "class", "text-muted small mb-1");
                builder.AddAttribute(101, "id", "posStatementNote");
                // The wording explains the sign convention for each kind, since a debit raises a
                // customer's balance but lowers what is owed to a supplier.
                builder.AddContent(102, kind == PosPartyKind.Customer
                    ? "The balance is what the customer owes. Every bill in the customer's name is a debit; money taken at the counter, goods returned on credit and collections are credits."
                    : "The balance is what is owed to the supplier. Stock received is a credit; payments and goods sent back are debits.");
                builder.CloseElement();

                builder.OpenComponent<StandardGrid<Row>>(103);
                builder.AddComponentParameter(104, "Items", (IReadOnlyList<Row>)rows);
                // Refreshing from the grid goes through the same LoadAsync as the filters, so it
                // reloads the statement with the current kind, party and days.
                builder.AddComponentParameter(105, "OnRefresh", EventCallback.Factory.Create(this, LoadAsync));
                builder.AddComponentParameter(106, "FocusedRowEnabled", false);
                builder.AddComponentParameter(107, "CssClass", "pos-statement-grid");
                // Searching matches only the document number and the description. Dates and
                // amounts are not searched.
                builder.AddComponentParameter(108, "SearchText", (Func<Row, string>)(r => r.Number + " " + r.What));
                builder.AddAttribute(109, "Columns", (RenderFragment)(columns =>
                {
                    columns.OpenComponent<DateColumn>(110);
                    columns.AddComponentParameter(111, "VisibleIndex", 0);
                    columns.AddComponentParameter(112, "FieldName", "Date");
                    columns.CloseComponent();

                    columns.OpenComponent<DxGridDataColumn>(113);
                    columns.AddComponentParameter(114, "VisibleIndex", 1);
                    columns.AddComponentParameter(115, "FieldName", "Number");
                    columns.AddComponentParameter(116, "Caption", "Document");
                    columns.AddComponentParameter(117, "Width", "120px");
                    // Sorting is turned off on these columns so the rows stay in the order the
                    // running balance was built. Reordering them would show balances out of
                    // sequence.
                    columns.AddComponentParameter(118, "AllowSort", (bool?)false);
                    columns.CloseComponent();

                    columns.OpenComponent<DxGridDataColumn>(119);
                    columns.AddComponentParameter(120, "VisibleIndex", 2);
                    columns.AddComponentParameter(121, "FieldName", "What");
                    columns.AddComponentParameter(122, "Caption", "What it is");
                    columns.AddComponentParameter(123, "MinWidth", 260);
                    columns.AddComponentParameter(124, "AllowSort", (bool?)false);
                    columns.CloseComponent();

                    columns.OpenComponent<DxGridDataColumn>(125);
                    columns.AddComponentParameter(126, "VisibleIndex", 3);
                    columns.AddComponentParameter(127, "FieldName", "Debit");
                    columns.AddComponentParameter(128, "Width", "140px");
                    // The three sections cover positive, negative and zero. The zero section, a
                    // lone #, prints nothing, so 1250 shows as 1,250.00 while 0 shows blank. That
                    // is why the opening row's debit and credit cells are empty.
                    columns.AddComponentParameter(129, "DisplayFormat", "#,##0.00;-#,##0.00;#");
                    columns.AddComponentParameter(130, "TextAlignment", GridTextAlignment.Right);
                    columns.AddComponentParameter(131, "AllowSort", (bool?)false);
                    columns.CloseComponent();

                    columns.OpenComponent<DxGridDataColumn>(132);
                    columns.AddComponentParameter(133, "VisibleIndex", 4);
                    columns.AddComponentParameter(134, "FieldName", "Credit");
                    columns.AddComponentParameter(135, "Width", "140px");
                    columns.AddComponentParameter(136, "DisplayFormat", "#,##0.00;-#,##0.00;#");
                    columns.AddComponentParameter(137, "TextAlignment", GridTextAlignment.Right);
                    columns.AddComponentParameter(138, "AllowSort", (bool?)false);
                    columns.CloseComponent();

                    columns.OpenComponent<AmountColumn>(139);
                    columns.AddComponentParameter(140, "VisibleIndex", 5);
                    columns.AddComponentParameter(141, "FieldName", "Balance");
                    columns.AddComponentParameter(142, "Caption", "Balance");
                    columns.AddComponentParameter(143, "Width", "150px");
                    columns.CloseComponent();
                }));
                builder.CloseComponent();
            }

            builder.CloseElement();
        }

        /// <summary>
        /// When the query string gives no usable value, each field falls back: to becomes today,
        /// from becomes the first day of the previous month (in March, the first of February), and
        /// the kind becomes Customer. The fallback for from is always based on today, even when a
        /// to day is given. Everything is set before the base call, so if the base loads during its
        /// own initialization, it already sees these values.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            to = PosReports.ParseDay(ToText) ?? Today;
            from = PosReports.ParseDay(FromText) ?? new DateTime(Today.Year, Today.Month, 1).AddMonths(-1);
            kind = PosReports.ParseKind(KindText) ?? PosPartyKind.Customer;
            // A missing party in the query string becomes 0, the no-party state.
            partyId = PartyParameter ?? 0;

            await base.OnInitializedAsync();
        }

        /// <summary>
        /// The party is reset because its id came from the other list. The reload that follows
        /// therefore shows the empty prompt until a party of the new kind is picked.
        /// </summary>
        private async Task KindChangedAsync(PosPartyKind value)
        {
            kind = value;
            partyId = 0;

            await LoadAsync();
        }

        /// <summary>
        /// Any id, 0 included, is stored as it comes, and the reload decides whether a statement
        /// can be shown.
        /// </summary>
        private async Task PartyChangedAsync(int id)
        {
            partyId = id;

            await LoadAsync();
        }

        protected override async Task LoadDataAsync(PointOfSaleDbContext context)
        {
            // The flag is set before the queries run. If one of them fails, the flag stays true
            // and the lists are not queried again on later loads.
            if (!partiesLoaded)
            {
                partiesLoaded = true;

                // Only Id, Name and City are read, without tracking, in name order. That order is
                // the order the box lists them.
                var loadedCustomers = await context.Customers.AsNoTracking()
                    .OrderBy(c => c.Name)
                    .Select(c => new { c.Id, c.Name, c.City })
                    .ToListAsync();

                customers =
                [
                    ..loadedCustomers.Select(
                        c => new PartyChoice(c.Id, string.IsNullOrWhiteSpace(c.City) ? c.Name : $"{c.Name} - {c.City}")),
                ];

                var loadedSuppliers = await context.Suppliers.AsNoTracking()
                    .OrderBy(s => s.Name)
                    .Select(s => new { s.Id, s.Name, s.City })
                    .ToListAsync();

                suppliers =
                [
                    ..loadedSuppliers.Select(
                        s => new PartyChoice(s.Id, string.IsNullOrWhiteSpace(s.City) ? s.Name : $"{s.Name} - {s.City}")),
                ];
            }

            // No party means no query at all. Otherwise PosBooks builds the statement for the
            // kind, party and days currently chosen.
            statement = partyId <= 0
                ? null
                : await PosBooks.StatementAsync(context, kind, partyId, from, to);

            // The opening row is dated at the statement's start day, with no document number and
            // zero debit and credit, so only its balance shows. Each line then follows in the
            // order PosBooks gives, carrying its balance unchanged.
            rows = statement == null
                ? []
                :
                [
                    new Row(statement.From, string.Empty, "Opening balance", 0, 0, statement.Opening),
                    ..statement.Lines.Select(
                        l => new Row(l.Date, l.Number, l.What, l.Debit, l.Credit, l.Balance)),
                ];
        }

        /// <summary>
        /// The address is built from the loaded statement's own kind, party and days rather than
        /// from the page's fields, so the printed page matches the totals on screen.
        /// </summary>
        private void Print()
        {
            if (statement != null)
            {
                Navigation.NavigateTo(
                    PosReports.StatementPrintUrl(statement.Kind, statement.PartyId, statement.From, statement.To));
            }
        }

        /// <summary>
        /// Used only by Print to open the printable page.
        /// </summary>
        [Inject] private NavigationManager Navigation { get; set; } = default!;

        /// <summary>Runs the page interactively, without prerendering it.</summary>
        private sealed class InteractiveNoPrerenderAttribute : RenderModeAttribute
        {
            /// <summary>
            /// The mode returned here is what the page attribute applies, which keeps the page from
            /// being prerendered before it becomes interactive.
            /// </summary>
            public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
        }
    }
}
