using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.DependencyInjection;

namespace Best.Licensing;

/// <summary>What a licence key says: the product and customer, and the machine and date it is bound to, if any.</summary>
public sealed record LicensePayload(string Product, string Customer, string? MachineId = null, DateTime? ExpiresUtc = null);

/// <summary>How far the free trial has gone: the counted entries made against those it allows.</summary>
public sealed record TrialState(bool IsTrial, int Used, int Allowed)
{
    public bool Active => IsTrial && Used < Allowed;
    public bool Ended => IsTrial && Used >= Allowed;
    public string Progress => $"{Used} of {Allowed} entries";
    public string EndedText => $"all {Allowed} trial entries are used - activate a licence key to go on";
}

/// <summary>The licence as it stands on this machine.</summary>
public sealed record LicenseState(bool IsLicensed, LicensePayload? Payload, string MachineId, string? Problem, TrialState Trial);

/// <summary>Raised where a save would make a counted entry after the free trial has ended.</summary>
public sealed class TrialEndedException(string message) : InvalidOperationException(message);

/// <summary>
/// The licence check. A key is <c>payload.signature</c> (both base64url): the payload a JSON
/// <see cref="LicensePayload"/>, the signature ECDSA with SHA-256 over the payload's bytes, checked
/// against the product's public key (SubjectPublicKeyInfo, base64). Only a key that verifies, names
/// this product, fits this machine and has not expired licenses the copy; an activated key is kept
/// in the data folder. Without one, the copy runs as a trial until <see cref="TrialEntries"/> of
/// the counted entities have been entered.
/// </summary>
public sealed class LicenseService
{
    /// <summary>The entries of the counted entities a trial allows.</summary>
    public const int TrialEntries = 50;

    private readonly string productCode;
    private readonly string publicKey;
    private readonly string folder;
    private readonly object gate = new();

    public LicenseService(string productCode, string publicKey, IReadOnlyList<Type> trialCountedEntities, string folder)
    {
        this.productCode = productCode;
        this.publicKey = publicKey;
        this.folder = folder;
        TrialCountedEntities = trialCountedEntities;
    }

    public IReadOnlyList<Type> TrialCountedEntities { get; }

    /// <summary>Whether an unlicensed copy is held to its trial (no setting turns this off).</summary>
    public bool Enforce => true;

    private string KeyFile => Path.Combine(folder, "license.key");
    private string TrialFile => Path.Combine(folder, "trial.count");

    /// <summary>This machine's id, which a key may be bound to.</summary>
    public static string MachineId { get; } = Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes($"{Environment.MachineName}|{Environment.OSVersion.Platform}")))[..16];

    public Task<LicenseState> GetStateAsync() => Task.FromResult(State());

    /// <summary>Checks a key and, when it licenses this copy, keeps it.</summary>
    public Task<LicenseState> ActivateAsync(string key)
    {
        var (payload, problem) = Verify(key);
        if (payload is null) return Task.FromResult(new LicenseState(false, null, MachineId, problem, Trial(licensed: false)));
        lock (gate)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(KeyFile, key.Trim());
        }
        return Task.FromResult(State());
    }

    private LicenseState State()
    {
        string? key;
        lock (gate) key = File.Exists(KeyFile) ? File.ReadAllText(KeyFile) : null;
        var (payload, problem) = key is null ? (null, "no licence key has been activated") : Verify(key);
        return new LicenseState(payload is not null, payload, MachineId, problem, Trial(payload is not null));
    }

    private TrialState Trial(bool licensed) =>
        new(!licensed && TrialCountedEntities.Count > 0, UsedEntries(), TrialEntries);

    /// <summary>The key's payload when the key licenses this copy; else why not.</summary>
    public (LicensePayload? Payload, string? Problem) Verify(string key)
    {
        using var ecdsa = ECDsa.Create();
        try
        {
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return (null, "the product's public key is not a valid key, so no licence key can be checked");
        }

        var parts = key.Trim().Split('.');
        byte[] body, signature;
        try
        {
            if (parts.Length != 2) return (null, "the key is not in the form payload.signature");
            body = FromBase64Url(parts[0]);
            signature = FromBase64Url(parts[1]);
        }
        catch (FormatException)
        {
            return (null, "the key is not readable");
        }
        if (!ecdsa.VerifyData(body, signature, HashAlgorithmName.SHA256))
            return (null, "the key's signature does not match this product's public key");

        LicensePayload? payload;
        try { payload = JsonSerializer.Deserialize<LicensePayload>(body); }
        catch (JsonException) { payload = null; }
        if (payload is null || string.IsNullOrWhiteSpace(payload.Customer)) return (null, "the key names no customer");
        if (!string.Equals(payload.Product, productCode, StringComparison.Ordinal)) return (null, $"the key is for another product ({payload.Product})");
        if (payload.MachineId is { Length: > 0 } machine && !string.Equals(machine, MachineId, StringComparison.OrdinalIgnoreCase))
            return (null, "the key is for another machine");
        if (payload.ExpiresUtc is { } expires && expires < DateTime.UtcNow) return (null, $"the key expired on {expires:yyyy-MM-dd}");
        return (payload, null);
    }

    private static byte[] FromBase64Url(string text)
    {
        var s = text.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }

    private int UsedEntries()
    {
        lock (gate) return File.Exists(TrialFile) && int.TryParse(File.ReadAllText(TrialFile), out var used) ? used : 0;
    }

    /// <summary>Takes <paramref name="entries"/> from the trial, or refuses when they would pass its end.</summary>
    internal void Count(int entries)
    {
        if (entries == 0 || State().IsLicensed) return;
        lock (gate)
        {
            var used = UsedEntries();
            if (used + entries > TrialEntries)
                throw new TrialEndedException($"The free trial has ended: {Trial(false).EndedText}.");
            Directory.CreateDirectory(folder);
            File.WriteAllText(TrialFile, (used + entries).ToString());
        }
    }

    /// <summary>Gives back entries a failed save had taken.</summary>
    internal void Uncount(int entries)
    {
        if (entries == 0) return;
        lock (gate) File.WriteAllText(TrialFile, Math.Max(0, UsedEntries() - entries).ToString());
    }

    internal int Counted(DbContext context) =>
        context.ChangeTracker.Entries().Count(e => e.State == EntityState.Added
            && TrialCountedEntities.Any(t => t.IsInstanceOfType(e.Entity)));
}

/// <summary>Counts each new entry of the trial's entities as it is saved, and refuses it once the trial is over.</summary>
internal sealed class TrialCountingInterceptor(LicenseService license) : SaveChangesInterceptor
{
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<DbContext, StrongBox> taken = new();

    private sealed class StrongBox { public int Entries; }

    public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
    {
        Take(eventData.Context);
        return result;
    }

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(DbContextEventData eventData,
        InterceptionResult<int> result, CancellationToken cancellationToken = default)
    {
        Take(eventData.Context);
        return ValueTask.FromResult(result);
    }

    public override void SaveChangesFailed(DbContextErrorEventData eventData) => GiveBack(eventData.Context);

    public override Task SaveChangesFailedAsync(DbContextErrorEventData eventData, CancellationToken cancellationToken = default)
    {
        GiveBack(eventData.Context);
        return Task.CompletedTask;
    }

    private void Take(DbContext? context)
    {
        if (context is null) return;
        taken.Remove(context);
        var entries = license.Counted(context);
        license.Count(entries);
        taken.Add(context, new StrongBox { Entries = entries });
    }

    public override int SavedChanges(SaveChangesCompletedEventData eventData, int result)
    {
        if (eventData.Context is not null) taken.Remove(eventData.Context);
        return result;
    }

    public override ValueTask<int> SavedChangesAsync(SaveChangesCompletedEventData eventData, int result,
        CancellationToken cancellationToken = default) => ValueTask.FromResult(SavedChanges(eventData, result));

    private void GiveBack(DbContext? context)
    {
        if (context is not null && taken.TryGetValue(context, out var box))
        {
            taken.Remove(context);
            license.Uncount(box.Entries);
        }
    }
}

public static class LicensingExtensions
{
    /// <summary>Counts the trial's entities saved through this context (where licensing is on).</summary>
    public static DbContextOptionsBuilder UseTrialCounting(this DbContextOptionsBuilder options, IServiceProvider services)
    {
        if (services.GetService<LicenseService>() is { } license)
            options.AddInterceptors(new TrialCountingInterceptor(license));
        return options;
    }
}
