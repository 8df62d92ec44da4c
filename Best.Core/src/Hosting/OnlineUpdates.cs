using System.Net.Http.Json;
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Best.Core.Hosting;

/// <summary>
/// Looks once a day, from start, at the update feed the <c>Updates:FeedUrl</c> setting names (JSON
/// <c>{"version": "1.2.3", "url": "..."}</c>) and logs where a newer version is offered. Without the
/// setting nothing is asked.
/// </summary>
public sealed class OnlineUpdates(IConfiguration configuration, IHttpClientFactory http, ILogger<OnlineUpdates> logger) : BackgroundService
{
    public sealed record Offer(string Version, string? Url);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (configuration["Updates:FeedUrl"] is not { Length: > 0 } feed) return;
        var running = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0);
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var offer = await http.CreateClient(nameof(OnlineUpdates)).GetFromJsonAsync<Offer>(feed, stoppingToken);
                if (offer is not null && Version.TryParse(offer.Version, out var offered) && offered > running)
                    logger.LogInformation("Version {Offered} is offered ({Url}); this is {Running}.", offered, offer.Url, running);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException or NotSupportedException)
            {
                logger.LogDebug(ex, "The update feed could not be read.");
            }
            await Task.Delay(TimeSpan.FromDays(1), stoppingToken).ContinueWith(_ => { });
        }
    }
}
