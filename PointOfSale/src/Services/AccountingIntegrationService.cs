using System.Security.Cryptography;
using System.Text;
using Best.Core;
using Microsoft.EntityFrameworkCore;
using PointOfSale.Data;
using PointOfSale.Models;

namespace PointOfSale.Services;

/// <summary>
/// A single journal line as PointOfSale reports it to the accounting ledger. HeadCode is the
/// ledger's account code, a string, because that is the contract the ledger owns.
/// </summary>
public sealed record PosEntryLine(string HeadCode, decimal Debit, decimal Credit, string Text);

/// <summary>
/// One settled bill, shaped as a voucher for the accounting ledger.
///
/// Fingerprint is a hash of the content. A voucher number in PointOfSale is not stable
/// across a restore or a device switch; deduplicating on (Kind, SourceId) alone would make
/// a restore produce unattributed duplicates. The content hash is what survives it.
/// </summary>
public sealed record PosEntry(
    string Kind,
    int SourceId,
    string Serial,
    DateTime Date,
    string Narration,
    PaymentMode? CashBankMode,
    bool IsReceipt,
    IReadOnlyList<PosEntryLine> Lines,
    decimal Amount)
{
    /// <summary>
    /// Hashes kind, day, cash/bank mode, amount and each line's head and two-decimal debit and
    /// credit, but not SourceId, Serial or Narration, so a renumbered restore yields the same
    /// value. Changing the format or field order changes every fingerprint. The 64-character hex
    /// SHA-256 is cut to its first 32 characters.
    /// </summary>
    public string Fingerprint => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|",
        Kind, Date.ToString("yyyyMMdd"), CashBankMode, Amount.ToString("0.00"),
        string.Join(";", Lines.Select(l => $"{l.HeadCode}:{l.Debit:0.00}:{l.Credit:0.00}")))))).Substring(0, 32);

    /// <summary>
    /// Unlike Fingerprint, this depends on SourceId, so it names the bill only within one
    /// register's numbering.
    /// </summary>
    public string SourceRef => $"pos:{Kind}:{SourceId}";
}

public sealed record PosPartyBalance(
    int PartyId,
    string Name,
    string Phone,
    decimal Billed,
    decimal Settled)
{
    /// <summary>
    /// Negative when settled exceeds billed. For example, billed 1,000.00 and settled 1,250.00
    /// gives -250.00.
    /// </summary>
    public decimal Outstanding => Billed - Settled;
}

/// <summary>
/// One credit bill that is not fully paid, with how much of it is still owed. The three
/// settlement columns are the three places a payment can land against a bill, so the balance
/// is reconcilable from what is printed.
/// </summary>
public sealed record BillBalance(
    int BillId,
    string Number,
    DateTime Date,
    int? CustomerId,
    string Party,
    PaymentMode Mode,
    decimal Total,
    decimal Received,
    decimal Recovered,
    decimal Collected)
{
    /// <summary>
    /// For example, total 500.00 less 100.00 received, 150.00 recovered and 50.00 collected leaves
    /// 200.00.
    /// </summary>
    public decimal Balance => Total - Received - Recovered - Collected;

    /// <summary>The line a settlement picks by.</summary>
    public string Display => $"{Number} - {Date:dd/MM/yyyy} - balance {Balance:N2}";
}
