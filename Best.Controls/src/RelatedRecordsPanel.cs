/*
 * Lists an entity's related records in a CollapsiblePanel whose header shows the count of
 * currently filtered rows, an optional amount total and an optional "+" add link. When
 * DateSelector is set, Items are narrowed by optional From/To dates and then loaded into an
 * ExtractPager, which supplies the rows and paging state for a DxGrid and a GridToolbar. Each
 * row's search text is built from the row's simple public properties. Items are reloaded only when
 * a new list reference arrives, and each date change or Clear reloads the pager while keeping its
 * search text.
 */
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Best.Controls
{
    /// <summary>
    /// A collapsible panel listing records related to an entity, with the row count (and, where
    /// <see cref="AmountSelector"/> is given, the total of the amounts) in the header. The rows render
    /// into a paged <see cref="DxGrid"/>: <see cref="Columns"/> is the page's column set. Where
    /// <see cref="DateSelector"/> is given, From/To date selectors filter the list on the row's date.
    /// </summary>
    public class RelatedRecordsPanel<TItem> : ComponentBase
    {
        [Parameter, EditorRequired] public string Title { get; set; } = null!;
        [Parameter, EditorRequired] public IReadOnlyList<TItem> Items { get; set; } = null!;
        [Parameter] public RenderFragment? Columns { get; set; }
        [Parameter] public Func<TItem, DateTime>? DateSelector { get; set; }
        [Parameter] public Func<TItem, decimal>? AmountSelector { get; set; }

        /// <summary>The host page's "add child" URL; when set, an "+" button appears in the panel header.</summary>
        [Parameter] public string? AddHref { get; set; }

        /// <summary>Optional tooltip/accessibility title for the header add button.</summary>
        [Parameter] public string? AddTitle { get; set; }

        /// <summary>
        /// Counts and sums Filtered, which builds a new list on each access. For example, Title
        /// "Invoices" with three rows totalling 1234.5 under en-US gives "Invoices (3) - $
        /// 1,234.50".
        /// </summary>
        private string HeaderText => AmountSelector is null
            ? $"{Title} ({Filtered.Count})"
            : $"{Title} ({Filtered.Count}) - {CultureInfo.CurrentCulture.NumberFormat.CurrencySymbol} {Filtered.Sum(AmountSelector).ToString("N2", CultureInfo.CurrentCulture)}";

        private static int instanceCount;
        /// <summary>
        /// The Interlocked counter gives every panel of this TItem its own number, so each label's
        /// "for" matches its own date input's id.
        /// </summary>
        private readonly string FilterId = $"related-period-{Interlocked.Increment(ref instanceCount)}";
        private DateTime? periodFrom;
        private DateTime? periodTo;
        /// <summary>
        /// SearchText is static so it can be passed in this field initializer.
        /// </summary>
        private readonly ExtractPager<TItem> pager = new(SearchText);

        /// <summary>
        /// Holds the last Items reference that was loaded. Changing the contents of that same list
        /// in place is not detected.
        /// </summary>
        private IReadOnlyList<TItem>? loadedItems;

        /// <summary>
        /// With no DateSelector, or with both bounds empty, Items itself is returned unfiltered.
        /// From is compared against the row's date as it is. To admits the whole of its day: a To
        /// at midnight keeps rows dated up to, but not including, the next midnight.
        /// </summary>
        private IReadOnlyList<TItem> Filtered => DateSelector is null ? Items
            : (periodFrom is null && periodTo is null) ? Items
            : Items.Where(i =>
            {
                var date = DateSelector(i);
                if (periodFrom is not null && date < periodFrom.Value) return false;
                if (periodTo is not null && date >= periodTo.Value.AddDays(1)) return false;
                return true;
            }).ToList();

        /// <summary>
        /// Computed once for each TItem. Keeps readable, non-indexer properties of type string,
        /// decimal, DateTime, any primitive, any enum or any Nullable&lt;T&gt;. A Nullable&lt;T&gt;
        /// therefore qualifies even when T alone would not.
        /// </summary>
        private static readonly PropertyInfo[] Searchable = typeof(TItem)
            .GetProperties(BindingFlags.Instance | BindingFlags.Public)
            .Where(p => p.CanRead
                && p.GetIndexParameters().Length == 0
                && (p.PropertyType == typeof(string)
                    || p.PropertyType == typeof(decimal)
                    || p.PropertyType.IsPrimitive
                    || p.PropertyType.IsEnum
                    || p.PropertyType == typeof(DateTime)
                    || Nullable.GetUnderlyingType(p.PropertyType) is not null))
            .ToArray();

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<CollapsiblePanel>(0);
            builder.AddComponentParameter(1, "HeaderText", HeaderText);
            builder.AddAttribute(2, "HeaderBadges", RenderHeaderBadges);
            builder.AddAttribute(10, "ChildContent", RenderContent);
            builder.CloseComponent();
        }

        /// <summary>
        /// Renders nothing without AddHref, so the header then shows only the title text.
        /// </summary>
        private RenderFragment RenderHeaderBadges => builder =>
        {
            if (string.IsNullOrEmpty(AddHref))
                return;

            builder.OpenElement(3, "a");
            builder.AddAttribute(4, "class", "related-records-add");
            builder.AddAttribute(5, "href", AddHref);
            builder.AddAttribute(6, "title", AddTitle ?? "Add");
            builder.AddAttribute(7, "aria-label", AddTitle ?? "Add");
            // Stops the click from reaching the accordion header, so following the "+" link does
            // not also collapse or expand the panel.
            builder.AddEventStopPropagationAttribute(8, "onclick", true);
            builder.AddContent(9, "+");
            builder.CloseElement();
        };

        private RenderFragment RenderContent => builder =>
        {
            // The From/To row exists only when rows have a date to filter on.
            if (DateSelector is not null)
            {
                builder.OpenElement(11, "div");
                builder.AddAttribute(12, "class", "related-records-period d-flex align-items-end gap-2 flex-wrap mb-2");

                builder.OpenElement(13, "div");
                builder.OpenElement(14, "label");
                builder.AddAttribute(15, "class", "form-label mb-1 small");
                builder.AddAttribute(16, "for", FilterId + "-from");
                builder.AddContent(17, "From");
                builder.CloseElement();
                builder.AddMarkupContent(18, "\r\n                    ");
                builder.OpenComponent<AppDateEdit<DateTime?>>(19);
                builder.AddComponentParameter(20, "InputId", FilterId + "-from");
                builder.AddComponentParameter(21, "Date", periodFrom);
                // Stores the picked date, then reloads the pager. Because the callback is created
                // for this component, it re-renders afterwards.
                builder.AddComponentParameter(22, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, value =>
                {
                    periodFrom = value;
                    Refilter();
                }));
                builder.AddComponentParameter(23, "DateExpression", (Expression<Func<DateTime?>>)(() => periodFrom));
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(24, "\r\n                ");

                builder.OpenElement(25, "div");
                builder.OpenElement(26, "label");
                builder.AddAttribute(27, "class", "form-label mb-1 small");
                builder.AddAttribute(28, "for", FilterId + "-to");
                builder.AddContent(29, "To");
                builder.CloseElement();
                builder.AddMarkupContent(30, "\r\n                    ");
                builder.OpenComponent<AppDateEdit<DateTime?>>(31);
                builder.AddComponentParameter(32, "InputId", FilterId + "-to");
                // From is passed as the To picker's MinDate.
                builder.AddComponentParameter(33, "MinDate", periodFrom);
                builder.AddComponentParameter(34, "Date", periodTo);
                builder.AddComponentParameter(35, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, value =>
                {
                    periodTo = value;
                    Refilter();
                }));
                builder.AddComponentParameter(36, "DateExpression", (Expression<Func<DateTime?>>)(() => periodTo));
                builder.CloseComponent();
                builder.CloseElement();

                // The Clear button shows only while at least one bound is set. Clearing resets
                // both bounds and reloads.
                if (periodFrom is not null || periodTo is not null)
                {
                    builder.OpenComponent<DxButton>(37);
                    builder.AddComponentParameter(38, "Text", "Clear");
                    builder.AddComponentParameter(39, "SizeMode", SizeMode.Small);
                    builder.AddComponentParameter(40, "Click", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                    {
                        periodFrom = null;
                        periodTo = null;
                        Refilter();
                    }));
                    builder.AddComponentParameter(41, "RenderStyle", ButtonRenderStyle.Info);
                    builder.AddComponentParameter(42, "RenderStyleMode", ButtonRenderStyleMode.Text);
                    builder.CloseComponent();
                }

                builder.CloseElement();
            }

            // When nothing passes the filter, the toolbar and grid are skipped. The message tells
            // apart an empty Items list from rows that the period filtered out.
            if (Filtered.Count == 0)
            {
                builder.OpenComponent<EmptyState>(43);
                builder.AddComponentParameter(44, "CssClass", "mb-0 related-records-empty");
                builder.AddComponentParameter(45, "Text", Items.Count == 0 ? "None yet." : "None in this period.");
                builder.CloseComponent();
                return;
            }

            builder.OpenElement(46, "div");
            builder.AddAttribute(47, "class", "grid-pane-content");
            builder.OpenComponent<GridToolbar>(48);
            builder.AddComponentParameter(49, "Paging", pager);
            builder.CloseComponent();
            builder.AddMarkupContent(50, "\r\n                ");
            builder.OpenComponent<DxGrid>(51);
            builder.AddComponentParameter(52, "TextWrapEnabled", false);
            // The grid reads the pager's rows rather than Filtered, so it shows whatever the pager
            // holds after its search.
            builder.AddComponentParameter(53, "Data", pager.Rows);
            builder.AddComponentParameter(54, "PageSize", pager.PageSize);
            builder.AddComponentParameter(55, "CssClass", "related-records-grid");
            builder.AddComponentParameter(56, "PagerVisible", false);
            builder.AddComponentParameter(57, "ShowFilterRow", false);
            builder.AddComponentParameter(58, "FocusedRowEnabled", false);
            builder.AddComponentParameter(59, "PageIndex", pager.PageIndex);
            // Writes the grid's page changes back into the pager, so the pager and the toolbar
            // keep the same page index.
            builder.AddComponentParameter(60, "PageIndexChanged", EventCallback.Factory.Create<int>(this, value =>
            {
                pager.PageIndex = value;
            }));
            builder.AddAttribute(61, "Columns", (RenderFragment)(columns => columns.AddContent(62, Columns)));
            builder.CloseComponent();
            builder.CloseElement();
        };

        protected override void OnInitialized()
        {
            // Any pager change, such as searching or paging from the toolbar, triggers a re-render
            // of this panel.
            pager.OnChanged = StateHasChanged;
        }

        protected override void OnParametersSet()
        {
            // Compares references rather than contents, so a parent re-render that passes the same
            // list does not reset the pager.
            if (!ReferenceEquals(loadedItems, Items))
            {
                loadedItems = Items;
                Refilter();
            }
        }

        private void Refilter()
        {
            // The current search text is read before Load and reapplied after it, so it survives
            // the reload.
            var search = pager.Search;
            pager.Load(Filtered);
            pager.SetSearch(search);
        }

        /// <summary>
        /// Joins the searchable values with spaces, in the current culture, and a null row gives an
        /// empty string. DateTime values use the short date format; other IFormattable values, such
        /// as numbers and enums, use their default format; anything else uses ToString. A null
        /// value adds an empty entry. For example, Name "Acme" and Amount 12.5 under en-US give
        /// "Acme 12.5".
        /// </summary>
        private static string SearchText(TItem row)
        {
            if (row is null)
                return string.Empty;

            return string.Join(" ", Searchable.Select(p => p.GetValue(row) switch
            {
                null => string.Empty,
                DateTime date => date.ToString("d", CultureInfo.CurrentCulture),
                IFormattable formattable => formattable.ToString(null, CultureInfo.CurrentCulture),
                var value => value.ToString()
            }));
        }
    }
}
