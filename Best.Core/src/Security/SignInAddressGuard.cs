using System.Collections.Concurrent;
using System.Net;
using Microsoft.Extensions.Logging;

namespace Best.Core.Security;

/// <summary>
/// Turns away an address that keeps failing to sign in: <see cref="MaxFailures"/> failures within
/// <see cref="Window"/>, whichever accounts they tried, block it for <see cref="Block"/>. A success
/// from the address clears its failures.
/// </summary>
public sealed class SignInAddressGuard(TimeProvider clock, ILogger<SignInAddressGuard> logger)
{
    public const int MaxFailures = 10;
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(15);

    public TimeSpan Block { get; } = TimeSpan.FromMinutes(15);

    private readonly ConcurrentDictionary<IPAddress, Record> addresses = new();

    private sealed class Record
    {
        public readonly Queue<DateTimeOffset> Failures = new();
        public DateTimeOffset? BlockedUntil;
    }

    /// <summary>How long the address stays blocked; null when it may try.</summary>
    public TimeSpan? BlockedFor(IPAddress? address)
    {
        if (address is null || !addresses.TryGetValue(address, out var record)) return null;
        lock (record)
        {
            var left = record.BlockedUntil - clock.GetUtcNow();
            return left > TimeSpan.Zero ? left : null;
        }
    }

    /// <summary>Counts a failure; true when it puts the address over the limit and blocks it.</summary>
    public bool Failed(IPAddress? address, string? email)
    {
        if (address is null) return false;
        var record = addresses.GetOrAdd(address, _ => new Record());
        lock (record)
        {
            var now = clock.GetUtcNow();
            record.Failures.Enqueue(now);
            while (record.Failures.Peek() < now - Window) record.Failures.Dequeue();
            if (record.Failures.Count < MaxFailures) return false;
            record.Failures.Clear();
            record.BlockedUntil = now + Block;
        }
        logger.LogWarning("Sign-ins from {Address} are blocked for {Minutes} minutes after {Count} failures (the last for {Email}).",
            address, Block.TotalMinutes, MaxFailures, email);
        return true;
    }

    public void Succeeded(IPAddress? address)
    {
        if (address is not null) addresses.TryRemove(address, out _);
    }
}
