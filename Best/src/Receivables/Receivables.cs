namespace Best.Receivables;

/// <summary>
/// Cross-module receivables and dues. Each module that holds money it can
/// count on implements <see cref="IReceivableSource"/>; <see cref="ReceivablesOverview"/>
/// aggregates them so the whole ERP has one answer to "who owes us what".
/// Built on the shared aging engine (<c>Contracting.Data.Aging</c>), which is
/// FIFO against sequentially dated demands and under-estimates at worst.
/// </summary>
public interface IReceivableSource
{
    /// <summary>Human label, for example "Sales", "Education", "Security".</summary>
    string Module { get; }

    /// <summary>Positive funds that this module can reasonably expect.</summary>
    Task<List<ReceivableItem>> OwedAsync(DateTime asOn, CancellationToken cancellationToken = default);
}

/// <summary>Merges every registered module's receivables into one sorted list.</summary>
public sealed class ReceivablesOverview(IEnumerable<IReceivableSource> sources)
{
    /// <summary>
    /// Reads the sources afresh on every access and returns a new list.
    /// </summary>
    public IReadOnlyList<string> Modules => sources.Select(s => s.Module).ToList();

    public async Task<(List<ReceivableItem> Items, List<string> Failed)> OwedAsync(DateTime asOn, CancellationToken cancellationToken = default)
    {
        var items = new List<ReceivableItem>();
        var failed = new List<string>();
        foreach (IReceivableSource source in sources)
        {
            try
            {
                // Sources run one after another, so the first slow source delays all the rest.
                items.AddRange(await source.OwedAsync(asOn, cancellationToken));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // a missing table / broken query must not blank the whole report
                failed.Add(source.Module);
            }
        }
        // Rows from every module are sorted together by outstanding amount, so the module order is
        // lost; Failed keeps the registration order.
        return (items.OrderByDescending(i => i.Outstanding).ToList(), failed);
    }
}
