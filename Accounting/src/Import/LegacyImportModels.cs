using Accounting.Models;

namespace Accounting.Import;

/// <summary>Reading or importing a legacy book failed; the message is meant for the person.</summary>
public sealed class LegacyImportException : Exception
{
    public LegacyImportException(string message) : base(message) { }

    public LegacyImportException(string message, Exception inner) : base(message, inner) { }
}

/// <summary>The financial year an import goes into: an existing one (<see cref="YearId"/>) or one the file's dates would create.</summary>
public sealed class LegacyTarget
{
    /// <summary>The existing year; null when the import would create the year.</summary>
    public int? YearId { get; init; }
    public string Name { get; init; } = string.Empty;
    public DateTime Start { get; init; }
    public DateTime End { get; init; }
    public bool IsClosed { get; init; }

    /// <summary>Why the import cannot go into this year; null when it can.</summary>
    public string? Problem { get; init; }

    public bool WillCreate => YearId is null;

    public string Label => $"{Name} ({Start:d} - {End:d})";
}

/// <summary>The legacy opening cash and bank set against what the previous year closes with in the books.</summary>
public sealed record OpeningComparison(string PreviousYear, decimal BooksCash, decimal BooksBank, decimal LegacyCash, decimal LegacyBank)
{
    public decimal CashDifference => LegacyCash - BooksCash;
    public decimal BankDifference => LegacyBank - BooksBank;
    public bool Matches => CashDifference == 0m && BankDifference == 0m;
}

/// <summary>One check of the imported year against the legacy file.</summary>
public sealed record ImportCheck(string Name, string Expected, string Actual, bool Ok, string? Note = null);

/// <summary>What an import would do, before anything is written.</summary>
public sealed class LegacyPreview
{
    public string SourceName { get; init; } = string.Empty;
    public int Rows { get; init; }
    public DateTime? FirstDate { get; init; }
    public DateTime? LastDate { get; init; }
    public LegacyYearGuess Year { get; init; } = null!;
    public LegacyTarget Target { get; init; } = new();
    public int Receipts { get; init; }
    public int Payments { get; init; }
    public int Deposits { get; init; }
    public int Withdrawals { get; init; }
    public int Transfers { get; init; }
    public decimal ReceiptsTotal { get; init; }
    public decimal PaymentsTotal { get; init; }
    public decimal DepositsTotal { get; init; }
    public decimal WithdrawalsTotal { get; init; }
    public decimal OpeningCash { get; init; }
    public decimal OpeningBank { get; init; }
    public decimal ClosingCash { get; init; }
    public decimal ClosingBank { get; init; }
    public int VouchersToImport { get; init; }
    public int AlreadyImported { get; init; }
    public List<LegacyReject> Rejects { get; init; } = [];
    public List<string> Warnings { get; init; } = [];
    public List<HeadMapping> Heads { get; init; } = [];

    /// <summary>The opening set against the previous year; null when that year is not in the books.</summary>
    public OpeningComparison? Opening { get; init; }

    public int DaysShortOfYearEnd { get; init; }

    /// <summary>The file ends before the year does.</summary>
    public bool LooksIncomplete => DaysShortOfYearEnd > 0;

    /// <summary>The target takes the import and there is something new to write.</summary>
    public bool CanImport => Target.Problem is null && !Target.IsClosed && VouchersToImport > 0;
}

/// <summary>What the page asks an import to do.</summary>
public sealed class LegacyImportOptions
{
    public string SourceName { get; init; } = string.Empty;

    /// <summary>The year to import into; null creates the year from the New* values (or the file's dates).</summary>
    public int? TargetYearId { get; init; }
    public string? NewName { get; init; }
    public DateTime NewStart { get; init; }
    public DateTime NewEnd { get; init; }
    public bool CloseYearAfter { get; init; }

    /// <summary>Legacy head number → account type, over the planner's suggestion.</summary>
    public IReadOnlyDictionary<string, AccountType>? TypeOverrides { get; init; }
    public string? UserName { get; init; }
}

/// <summary>What an import did.</summary>
public sealed class LegacyImportResult
{
    public string YearName { get; init; } = string.Empty;
    public bool CreatedYear { get; init; }
    public int Imported { get; init; }
    public int AlreadyThere { get; init; }
    public List<LegacyReject> Rejects { get; init; } = [];
    public List<string> Warnings { get; init; } = [];
    public List<ImportCheck> Checks { get; init; } = [];
    public List<string> Log { get; init; } = [];

    /// <summary>Where the log was saved; null when it could not be.</summary>
    public string? LogPath { get; init; }
    public int HeadsCreated { get; init; }
    public int BanksCreated { get; init; }
    public int OpeningsWritten { get; init; }
    public TimeSpan Elapsed { get; init; }

    public bool ChecksPassed => Checks.All(c => c.Ok);
}
