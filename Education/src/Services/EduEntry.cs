using Education.Models;
using System.Security.Cryptography;

namespace Education.Services;

/// <summary>
/// A fee payment to be written to the accounting ledger.
/// </summary>
public sealed record EduEntry(string Kind, int SourceId, string Serial, DateTime Date,
    string Narration, PayMode? CashBankMode, bool IsReceipt,
    IReadOnlyList<EduEntryLine> Lines, decimal Amount)
{
    /// <summary>Content hash of the voucher's substance (deterministic).</summary>
    public string Fingerprint
    {
        get
        {
            // Serial, SourceId and Narration are left out, so renumbering or rewording leaves the
            // fingerprint unchanged; fixed formats keep it culture-independent.
            var raw = string.Join("|", Kind, Date.ToString("yyyyMMdd"), CashBankMode,
                Amount.ToString("0.00"), string.Join(";", Lines.Select(l => $"{l.HeadCode}:{l.Debit:0.00}:{l.Credit:0.00}")));
            // The first 32 hex characters keep 128 bits of the SHA-256 digest.
            return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(raw)))[..32];
        }
    }

    /// <summary>
    /// Stable per source record, so a changed fingerprint under the same reference marks an edited
    /// entry.
    /// </summary>
    public string SourceRef => $"edu:{Kind}:{SourceId}";
}
