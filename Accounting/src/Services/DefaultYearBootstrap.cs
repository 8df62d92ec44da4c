using System.Collections.Concurrent;
using Accounting.Models;
using Best.Core.Tenancy;
using Microsoft.Extensions.Logging;

namespace Accounting.Services;

/// <summary>Makes sure a financial year exists the first time Accounting runs against a database:
/// when there is none, the year the date falls in is created. Once a year exists nothing happens.</summary>
public sealed class DefaultYearBootstrap
{
    private FinancialYearService? _years;
    private ILogger<DefaultYearBootstrap>? _logger;
    private TimeProvider? _clock;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>Completed - one flag kept per organisation, since under multi-organisation each has
    /// its own database (and its own creation to do).</summary>
    private readonly ConcurrentDictionary<string, bool> _doneFor =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by tenant code; with no tenant in force the key is empty, so single-organisation runs
    /// share one flag.
    /// </summary>
    private bool _done
    {
        get => _doneFor.ContainsKey(TenantContext.Current?.Code ?? string.Empty);
        set { if (value) _doneFor[TenantContext.Current?.Code ?? string.Empty] = true; }
    }

    /// <summary>The year covering <paramref name="today"/> - 1 April to 31 March.</summary>
    public static (string Name, DateTime Start, DateTime End) YearFor(DateTime today)
    {
        // April starts the year: 15 March 2026 gives 1 April 2025 to 31 March 2026, named 2025-26.
        var start = new DateTime(today.Month >= 4 ? today.Year : today.Year - 1, 4, 1);
        DateTime end = start.AddYears(1).AddDays(-1);
        return (FinancialYearRules.SuggestName(start, end), start, end);
    }

    public DefaultYearBootstrap(FinancialYearService years,
        ILogger<DefaultYearBootstrap>? logger = null, TimeProvider? clock = null)
    {
        _years = years;
        _logger = logger;
        _clock = clock;
    }

    /// <summary>The current year, creating the first one when there is none - once per run. Returns
    /// the year it created (or null when one already existed); a failure is logged and leaves it to
    /// be tried again next time.</summary>
    public async Task<FinancialYear?> EnsureAsync(CancellationToken cancellationToken = default)
    {
        // Quick check without the gate; it is checked again once the gate is held, so two callers
        // cannot both create a year.
        if (_done)
            return null;

        await _gate.WaitAsync(cancellationToken);
        try
        {
            if (_done)
                return null;

            // Inactive years count too, so a database whose years are all inactive gets no new
            // one.
            if ((await _years!.ListAsync(includeArchived: true, cancellationToken)).Count > 0)
            {
                _done = true;
                return null;
            }

            DateTime today = (_clock ?? TimeProvider.System).GetLocalNow().Date;
            (string name, DateTime start, DateTime end) = YearFor(today);
            // On success the flag is set only after the year exists; a throw leaves it unset so
            // the next call tries again.
            FinancialYear year = await _years.CreateAsync(name, start, end, userName: "system (first start)", cancellationToken: cancellationToken);
            _done = true;
            _logger?.LogInformation("Accounting: created the first financial year {Year} ({Start:d} - {End:d}) as the current year.", name, start, end);
            return year;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Accounting: the default financial year could not be created now (is SQL Server reachable?) - it will be tried again on the next start or Accounting page visit.");
            return null;
        }
        finally
        {
            _gate.Release();
        }
    }
}
