using Accounting.Data;
using Accounting.Models;

namespace Accounting.Import;

/// <summary>One sub-account master row, and how the reconstructed book is to treat it.</summary>
public sealed class HeadMapping
{
    /// <summary>The account type suggested for this head.</summary>
    public required AccountType Suggested { get; init; }

    /// <summary>What the reconstruction will actually use. Settable so a caller
    /// with better knowledge of the book can say so.</summary>
    public AccountType Type { get; set; }

    /// <summary>How many sub-accounts sit under this head.</summary>
    public required int SubCount { get; init; }

    /// <summary>How many rows of the book reference it.</summary>
    public required int Rows { get; init; }

    /// <summary>
    /// A head referenced by no row is reported as unused, even if it has sub-accounts.
    /// </summary>
    public bool Unused => Rows == 0;
    public string SlNo { get; init; } = String.Empty;
    public string Name { get; init; } = String.Empty;
    public string LegacyType { get; init; } = String.Empty;
    /// <summary>
    /// The sub-account count is shown only when there are any.
    /// </summary>
    public string Display => SubCount > 0
        ? $"{SlNo} - {Name} ({SubCount} sub-accounts)"
        : $"{SlNo} - {Name}";
    /// <summary>The book's flag written out in words.</summary>
    public string LegacyTypeText => LegacyType switch
    {
        "R" => "Receipts",
        "P" => "Payments",
        "O" => "Both",
        _ => LegacyType,
    };
}

/// <summary>One row the reconstruction will not import, and why — counted so nothing is dropped quietly.</summary>
public sealed record LegacyReject(int Line, string LegacyId, string Reason);

/// <summary>One detail line of a voucher to be: a ledger holder and what it did.</summary>
public sealed record PlannedLine(PlannedRefKind Kind, string Key, decimal Debit, decimal Credit);

/// <summary>One voucher to be written, with its lines.</summary>
public sealed record PlannedVoucher(LegacyRow Row, VoucherType Type, DateTime Date,
    string LegacyId, string Narration, string Reference, IReadOnlyList<PlannedLine> Lines, decimal Total);

/// <summary>The whole reconstruction, held in memory before a single row is written.</summary>
public sealed class LegacyPlan
{
    /// <summary>
    /// Vouchers and rejects are kept apart so every legacy row ends up in exactly one of them.
    /// </summary>
    public List<PlannedVoucher> Vouchers { get; } = [];
    public List<LegacyReject> Rejects { get; } = [];
    /// <summary>
    /// Warnings are free text and do not stop the reconstruction.
    /// </summary>
    public List<string> Warnings { get; } = [];
    /// <summary>The heads the book itself names, for review before the reconstruction is written.</summary>
    public List<HeadMapping> Heads { get; } = [];
}
