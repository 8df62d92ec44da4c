using System.Security.Cryptography;
using System.Text;
using Best.Core.Data;
using Best.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace Best.Core.Campaigns;

/// <summary>Shows the vendor's running campaign offers as service notices, and withdraws the ones that ended.</summary>
public sealed class CampaignOfferService(IDbContextFactory<CoreDbContext> factory, ServiceNotices notices, TimeProvider clock)
{
    public async Task SyncNoticeAsync()
    {
        await using var context = await factory.CreateDbContextAsync();
        var now = clock.GetUtcNow().UtcDateTime;
        foreach (var offer in await context.Set<CampaignOffer>().AsNoTracking().ToListAsync())
        {
            var id = NoticeId(offer.Id);
            if (offer.StartsUtc <= now && now < offer.EndsUtc)
                notices.Publish(new ServiceNotice(id, offer.Title, offer.Text,
                    new DateTimeOffset(DateTime.SpecifyKind(offer.StartsUtc, DateTimeKind.Utc)), offer.Link));
            else
                notices.Withdraw(id);
        }
    }

    /// <summary>The same notice id for an offer on every start, so a client that saw it does not show it again.</summary>
    private static Guid NoticeId(int offerId) =>
        new(MD5.HashData(Encoding.UTF8.GetBytes($"campaign-offer:{offerId}")));
}
