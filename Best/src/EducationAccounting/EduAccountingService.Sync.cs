using Accounting.Models;
using Accounting.Services;
using Education.Models;
using Education.Services;
using Microsoft.EntityFrameworkCore;

namespace Best.EducationAccounting;

public partial class EduAccountingService
{
    /// <summary>Brings one document's vouchers in step with it: postings whose entry is gone or has
    /// changed are reversed (or only marked, where the books already reversed them), and entries not
    /// yet in the books are posted. At save time (<paramref name="force"/> false) nothing is done
    /// while the settings have automatic posting off; the catch-up run posts regardless.</summary>
    public async Task<EduSyncResult> SyncAsync(string documentKind, int id, string? userName,
        bool force = false, CancellationToken cancellationToken = default)
    {
        var result = new EduSyncResult();
        await using var edu = await _eduFactory.CreateDbContextAsync(cancellationToken);
        EduSettings settings = await FeeRules.SettingsAsync(edu, cancellationToken);
        if (!force && !settings.AutoPost) return result;

        string[] kinds = EduBooks.KindsOf(documentKind);
        List<EduEntry> desired = (await EduBooks.AllEntriesAsync(edu, settings, cancellationToken))
            .Where(e => e.SourceId == id && kinds.Contains(e.Kind)).ToList();
        List<EduPosting> live = await edu.Postings
            .Where(p => p.SourceId == id && kinds.Contains(p.SourceKind) && p.Status == EduPostingStatus.Posted)
            .ToListAsync(cancellationToken);
        List<FinancialYear> allYears = await _years.ListAsync(cancellationToken);
        try
        {
            foreach (EduPosting record in live.Where(p => !desired.Any(e => e.Kind == p.SourceKind && e.Fingerprint == p.Fingerprint)))
            {
                if (await ReversedInBooksAsync(record, allYears, cancellationToken))
                    await edu.SaveChangesAsync(cancellationToken);
                else
                    await ReverseAsync(edu, record, allYears,
                        desired.Any(e => e.Kind == record.SourceKind) ? "changed" : "no longer in the books' scope",
                        userName, cancellationToken);
                result.Reversed.Add($"{EduBooks.KindLabel(record.SourceKind)} {record.SourceSerial}: voucher {record.VoucherNumber}");
            }
            foreach (EduEntry entry in desired.Where(e => !live.Any(p => p.Status == EduPostingStatus.Posted
                         && p.SourceKind == e.Kind && p.Fingerprint == e.Fingerprint)))
            {
                EduPosting posted = await PostAsync(edu, entry, settings, allYears, userName, result.CreatedAccounts, cancellationToken);
                result.Posted.Add($"{EduBooks.KindLabel(entry.Kind)} {entry.Serial}: voucher {posted.VoucherNumber}");
            }
        }
        catch (EduPostingException problem)
        {
            result.Problems.Add(problem.Message);
        }
        return result;
    }
}
