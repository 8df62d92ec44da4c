namespace Best.Receivables;

/// <summary>A module's open receivables, as the module reports them.</summary>
public interface IReceivableSource
{
    /// <summary>The module's name.</summary>
    string Module { get; }

    /// <summary>The module's open receivables as of the date given.</summary>
    Task<List<ReceivableItem>> OwedAsync(DateTime asOn, CancellationToken cancellationToken = default);
}
