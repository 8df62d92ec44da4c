using Accounting.Models;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Best.Components.Pages.AccountingModule;

/// <summary>
/// The lines sub-table of a voucher: one row per line with its account, amount, cost centre and narration.
/// Journal rows carry a debit and a credit, every other voucher a single amount. Ctrl+L adds a line, Ctrl+Delete removes one.
/// A read only mode lists the stored lines with debit and credit columns.
/// </summary>
public partial class VoucherLinesEditor
{
    private static int instanceCount;

    /// <summary>
    /// Each instance takes a distinct root id, so two editors on one page bind their keyboard
    /// handlers to their own table only.
    /// </summary>
    private readonly string rootId = $"voucherlines{Interlocked.Increment(ref instanceCount)}";
    private bool keyboardBound;
    private bool shouldFocusNewRow;

    /// <summary>The lines shown, the host owns them.</summary>
    [Parameter] public List<VoucherLine> Lines { get; set; } = [];

    /// <summary>The voucher type of the document, which decides the debit or credit entry pair shape.</summary>
    [Parameter] public VoucherType Type { get; set; }

    /// <summary>The account heads offered for entry.</summary>
    [Parameter] public IEnumerable<AccountHead> Heads { get; set; } = [];

    /// <summary>Every catalogue head keyed by id, to name a line account in read only mode.</summary>
    [Parameter] public IReadOnlyDictionary<int, AccountHead> AllHeads { get; set; } = new Dictionary<int, AccountHead>();

    /// <summary>The cost centres offered for entry.</summary>
    [Parameter] public IEnumerable<CostCentre> CostCentres { get; set; } = [];

    /// <summary>Every cost centre keyed by id, to name a line centre in read only mode.</summary>
    [Parameter] public IReadOnlyDictionary<int, CostCentre> AllCostCentres { get; set; } = new Dictionary<int, CostCentre>();

    /// <summary>The cost centre a new line starts with.</summary>
    [Parameter] public int? DefaultCostCentreId { get; set; }

    /// <summary>True renders the stored lines with no editing, for view and print.</summary>
    [Parameter] public bool ReadOnly { get; set; }

    /// <summary>Fired after a line is added, removed or its account, amount or centre changes, the host recalculates the total from here.</summary>
    [Parameter] public EventCallback Changed { get; set; }

    [Inject] private IJSRuntime JS { get; set; } = default!;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Binds once per instance, and only when editable. A component that starts read only and
        // later turns editable binds on the first render after the switch.
        if (!keyboardBound && !ReadOnly) {
            keyboardBound = true;
            await JS.InvokeVoidAsync("documentLines.init", rootId);
        }
        // Focus waits for the render after AddLine, since the new row's inputs do not exist before
        // it.
        if (shouldFocusNewRow) {
            shouldFocusNewRow = false;
            await JS.InvokeVoidAsync("documentLines.focusLastRow", rootId);
        }
    }

    /// <summary>The rows in display order, by line number in read only and the order added while editing.</summary>
    private IEnumerable<VoucherLine> Ordered() => ReadOnly ? Lines.OrderBy(l => l.LineNo) : Lines;

    private string NameOf(int headId) => AllHeads.TryGetValue(headId, out var head) ? head.Display : "(unknown account)";
    /// <summary>
    /// A line with no centre, or one not in the dictionary, shows blank rather than a placeholder.
    /// </summary>
    private string CentreName(int? centreId) => centreId is int id && AllCostCentres.TryGetValue(id, out var centre) ? centre.Name : string.Empty;

    /// <summary>
    /// All three totals sum every line whatever the voucher type, so the footer shows the pair that
    /// matches the columns on screen.
    /// </summary>
    private decimal DebitTotal => Lines.Sum(l => l.Debit);
    private decimal CreditTotal => Lines.Sum(l => l.Credit);
    private decimal AmountTotal => Lines.Sum(l => l.Amount);

    private Task AddLine()
    {
        // LineNo is the count plus one at the time of adding. After a removal, numbers can repeat,
        // e.g. lines 1,2,3, remove 2, add gives 1,3,3.
        Lines.Add(new VoucherLine { LineNo = Lines.Count + 1, CostCentreId = DefaultCostCentreId });
        shouldFocusNewRow = true;
        return NotifyChanged();
    }

    private Task Remove(VoucherLine line)
    {
        Lines.Remove(line);
        return NotifyChanged();
    }

    /// <summary>A debit entered clears any credit on the same row, a row carries one side.</summary>
    private Task DebitChanged(VoucherLine line)
    {
        // Only a positive entry clears the other side, so entering zero leaves an existing credit
        // in place.
        if (line.Debit > 0) {
            line.Credit = 0;
        }
        return NotifyChanged();
    }

    /// <summary>A credit entered clears any debit on the same row, a row carries one side.</summary>
    private Task CreditChanged(VoucherLine line)
    {
        if (line.Credit > 0) {
            line.Debit = 0;
        }
        return NotifyChanged();
    }

    /// <summary>
    /// The narration box does not call this, so narration edits raise no Changed.
    /// </summary>
    private Task NotifyChanged() => Changed.InvokeAsync();
}
