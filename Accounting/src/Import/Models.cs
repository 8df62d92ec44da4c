/*
 * Records that carry what a legacy book holds: account heads, transaction rows, bank balances, a
 * cash balance and a year span. LegacyBook gathers them under one source name.
 */
namespace Accounting.Import;

public sealed record LegacyHead(string SlNo, string SuNo, string Name, string Type)
{
    /// <summary>
    /// Any SuNo other than the literal "0" marks a sub-head, so formatting such as "00" also counts
    /// as a sub-head.
    /// </summary>
    public bool IsSub => SuNo != "0";

}
public sealed record LegacyRow(
        int Line,
        string SlNo,
        string SuNo,
        DateTime? Date,
        string Desc,
        string Vno,
        string Fno,
        decimal Cash,
        decimal Bank,
        string Bno,
        string Type,
        string Tno,
        int Seq,
        bool AmountHadExtraDecimals = false)
{
    /// <summary>
    /// Two rows get the same id only when Type, calendar day and Seq all match, so Seq must tell
    /// apart same-day rows of one type.
    /// </summary>
    public string LegacyId => $"legacy:{Type}:{Date:yyyyMMdd}:{Seq}";
}

public sealed record LegacyBank(string Bno, string Name, decimal Debit, decimal Credit, DateTime? Date);

public sealed record LegacyCash(DateTime? Date, decimal Debit, decimal Credit);

public sealed record LegacyYearRecord(string Name, DateTime From, DateTime To);

public sealed class LegacyBook
{
    public string SourceName { get; init; } = string.Empty;
    public List<LegacyHead> Heads { get; init; } = [];
    public List<LegacyRow> Rows { get; init; } = [];
    public List<LegacyBank> Banks { get; init; } = [];
    public LegacyCash? Cash { get; init; }
    public LegacyYearRecord? YearRecord { get; init; }
}
