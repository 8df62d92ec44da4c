using Accounting.Models;
using Accounting.Services;
using PointOfSale.Models;
using PointOfSale.Services;
using Microsoft.EntityFrameworkCore;

namespace Best.PointOfSaleAccounting;

public partial class PosAccountingService
{
    /// <summary>Brings one document's vouchers in step with it: postings whose entry is gone or has
    /// changed are reversed (or only marked, where the books already reversed them), and entries not
    /// yet in the books are posted. At save time (<paramref name="force"/> false) nothing is done
    /// while the settings have automatic posting off; the catch-up run posts regardless.</summary>
    public async Task<PosSyncResult> SyncAsync(string documentKind, int id, string? userName,
        bool force = false, CancellationToken cancellationToken = default)
    {
        var result = new PosSyncResult();
        await using var pos = await _pos.CreateDbContextAsync(cancellationToken);
        var settings = await PosBooks.SettingsAsync(pos, cancellationToken);
        if (!force && !settings.AutoPost) return result;

        List<PosEntry> desired = (await PosBooks.AllEntriesAsync(pos, settings, cancellationToken))
            .Where(e => e.SourceId == id && DocumentKindOf(e.Kind) == documentKind).ToList();
        List<PosPosting> live = (await pos.Postings
            .Where(p => p.SourceId == id && p.Status == PosPostingStatus.Posted)
            .ToListAsync(cancellationToken)).Where(p => DocumentKindOf(p.SourceKind) == documentKind).ToList();
        List<FinancialYear> allYears = await _years.ListAsync(cancellationToken);
        try
        {
            foreach (PosPosting record in live.Where(p => !desired.Any(e => e.Kind == p.SourceKind && e.Fingerprint == p.Fingerprint)))
            {
                if (await ReversedInBooksAsync(record, allYears, cancellationToken))
                    await pos.SaveChangesAsync(cancellationToken);
                else
                    await ReverseAsync(pos, record, allYears,
                        desired.Any(e => e.Kind == record.SourceKind) ? "changed" : "no longer in the books' scope",
                        userName, cancellationToken);
                result.Reversed.Add($"{PosBooks.KindLabel(record.SourceKind)} {record.SourceSerial}: voucher {record.VoucherNumber}");
            }
            foreach (PosEntry entry in desired.Where(e => !live.Any(p => p.Status == PosPostingStatus.Posted
                         && p.SourceKind == e.Kind && p.Fingerprint == e.Fingerprint)))
            {
                PosPosting posted = await PostAsync(pos, entry, settings, allYears, userName, result.CreatedAccounts, cancellationToken);
                result.Posted.Add($"{PosBooks.KindLabel(entry.Kind)} {entry.Serial}: voucher {posted.VoucherNumber}");
            }
        }
        catch (PosPostingException problem)
        {
            result.Problems.Add(problem.Message);
        }
        return result;
    }
}
