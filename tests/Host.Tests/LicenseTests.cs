/*
 * Checks that LicenseService licenses a copy only for a token signed with the product's key pair,
 * naming its own product and not yet expired. It also checks that the trial limit is enforced as
 * entries are saved. Tokens are built here by Sign. The trial test hooks the service into an
 * in-memory SQLite context through UseTrialCounting, reaches it through a minimal service
 * provider, and counts only Note rows.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Best.Licensing;
using Microsoft.EntityFrameworkCore;

namespace Host.Tests;

public class LicenseTests
{
    // The key literal the server's Program passes to UseLicensing, as written.
    private const string ProgramKey = "MFkwEwUBSjVMsv5LWWHTFqTXew8SUGeYObZQQN+411njTHwuiHqPJnv26otRJiGtTknTi4cDLqhg34GuwSXgnKil/Gy5JLwEsNT0WjsA/UCnenVlfxatGDIaYi==";

    private static string Folder() => Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// Token format: the JSON payload and its ECDSA SHA-256 signature, each base64url-encoded
    /// without padding, joined by a dot.
    /// </summary>
    private static string Sign(ECDsa signer, LicensePayload payload)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(payload);
        static string Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return Url(body) + "." + Url(signer.SignData(body, HashAlgorithmName.SHA256));
    }

    [Fact]
    public async Task Only_a_key_signed_with_the_products_key_for_this_product_licenses_the_copy()
    {
        using var product = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var forger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The service is given the product's public key as base64 SubjectPublicKeyInfo and counts
        // only Note entries toward the trial.
        var service = new LicenseService("Best", Convert.ToBase64String(product.ExportSubjectPublicKeyInfo()), [typeof(Note)], Folder());
        var good = Sign(product, new LicensePayload("Best", "Acme"));

        Assert.False((await service.GetStateAsync()).IsLicensed);
        // Refused in turn: a signature from another key pair, another product name, an expiry of
        // yesterday, and a token whose dot is replaced so it no longer splits in two; none leaves
        // the copy licensed.
        Assert.False((await service.ActivateAsync(Sign(forger, new LicensePayload("Best", "Acme")))).IsLicensed);
        Assert.False((await service.ActivateAsync(Sign(product, new LicensePayload("Other", "Acme")))).IsLicensed);
        Assert.False((await service.ActivateAsync(Sign(product, new LicensePayload("Best", "Acme", ExpiresUtc: DateTime.UtcNow.AddDays(-1))))).IsLicensed);
        Assert.False((await service.ActivateAsync(good.Replace('.', 'x'))).IsLicensed);
        Assert.False((await service.GetStateAsync()).IsLicensed);

        var state = await service.ActivateAsync(good);
        Assert.True(state.IsLicensed);
        Assert.Equal("Acme", state.Payload!.Customer);
        Assert.False(state.Trial.IsTrial);
    }

    [Fact]
    public async Task The_programs_key_literal_checks_no_key()
    {
        using var any = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The literal is not taken as a public key, so activation fails with a problem naming the
        // public key while the trial stays active.
        var service = new LicenseService("TaltaNex", ProgramKey, [typeof(Note)], Folder());

        var state = await service.ActivateAsync(Sign(any, new LicensePayload("TaltaNex", "Acme")));

        Assert.False(state.IsLicensed);
        Assert.Contains("public key", state.Problem);
        Assert.True(state.Trial.Active);
    }

    [Fact]
    public async Task The_trial_ends_once_the_counted_entries_are_made()
    {
        var service = new LicenseService("Best", ProgramKey, [typeof(Note)], Folder());
        var options = new DbContextOptionsBuilder<Notebook>().UseSqlite("Data Source=:memory:");
        options.UseTrialCounting(new Services(service));
        using var context = new Notebook(options.Options);
        // Opening the connection keeps the in-memory database alive across EnsureCreated and the
        // saves that follow.
        context.Database.OpenConnection();
        context.Database.EnsureCreated();

        context.AddRange(Enumerable.Range(1, LicenseService.TrialEntries).Select(i => new Note { Text = $"note {i}" }));
        // Page rows are not counted, so only the TrialEntries notes end the trial.
        context.AddRange(Enumerable.Range(1, 5).Select(i => new Page { Text = "not counted" }));
        await context.SaveChangesAsync();
        Assert.True((await service.GetStateAsync()).Trial.Ended);

        context.Add(new Page { Text = "still free" });
        await context.SaveChangesAsync();
        context.Add(new Note { Text = "one too many" });
        // Once the trial has ended, a save holding a counted Note throws and stores nothing, so
        // the note count stays at TrialEntries; a save of Page rows alone still goes through.
        await Assert.ThrowsAsync<TrialEndedException>(() => context.SaveChangesAsync());
        Assert.Equal(LicenseService.TrialEntries, await context.Set<Note>().CountAsync());
    }

    private sealed class Services(LicenseService license) : IServiceProvider
    {
        /// <summary>
        /// Answers only for LicenseService and returns null for every other type.
        /// </summary>
        public object? GetService(Type serviceType) => serviceType == typeof(LicenseService) ? license : null;
    }
}

public class Note
{
    public int Id { get; set; }
    public string Text { get; set; } = "";
}

public class Page
{
    public int Id { get; set; }
    public string Text { get; set; } = "";
}

public class Notebook(DbContextOptions<Notebook> options) : DbContext(options)
{
    public DbSet<Note> Notes => Set<Note>();
    public DbSet<Page> Pages => Set<Page>();
}
