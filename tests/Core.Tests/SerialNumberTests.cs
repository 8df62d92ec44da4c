/*
 * A sample module context with its Note record, a temporary-file factory for it, and tests of
 * SerialNumbers. The tests check that numbering runs per key with a prefix, stays unique under
 * concurrent saves, and normalises typed serials. BooksFile creates the schema once in its
 * constructor and hands out contexts on the same file, so each test sees only its own data.
 */
using Best.Core.Data;
using Best.Core.Entry;
using Microsoft.EntityFrameworkCore;

namespace Core.Tests;

/// <summary>A module context as the modules write theirs: numbered records and the entry tables.</summary>
public sealed class BooksContext(DbContextOptions<BooksContext> options) : DbContext(options), IEntryDbContext
{
    public DbSet<Note> Notes => Set<Note>();
    public DbSet<NumberSequence> NumberSequences => Set<NumberSequence>();
    public DbSet<FormDraft> FormDrafts => Set<FormDraft>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Applies the module schema, a unique index on Note serials, and the entry tables for the
        // Note key.
        modelBuilder.ApplyModuleSchema(this);
        modelBuilder.HasUniqueSerial<Note>();
        modelBuilder.ConfigureEntryTables(["Note"]);
    }
}

public sealed class Note : SerialEntity
{
    public string Text { get; set; } = string.Empty;
}

/// <summary>A SQLite file of the test's own, its books created, handing out contexts on it.</summary>
public sealed class BooksFile : IDbContextFactory<BooksContext>, IDisposable
{
    /// <summary>
    /// A new file name for each instance keeps tests running in parallel apart.
    /// </summary>
    private readonly string path = Path.Combine(Path.GetTempPath(), $"core-tests-{Guid.NewGuid():N}.db");

    public BooksFile()
    {
        using var context = CreateDbContext();
        context.Database.EnsureCreated();
    }

    public BooksContext CreateDbContext() =>
        new(new DbContextOptionsBuilder<BooksContext>().UseSqlite($"Data Source={path};Pooling=False").Options);

    public void Dispose() => File.Delete(path);
}

public class SerialNumberTests
{
    [Fact]
    public async Task Serials_run_per_key_with_their_prefix()
    {
        using var file = new BooksFile();
        await using var context = file.CreateDbContext();

        // The static call and the extension draw from the same counter: N0001, then N0002.
        Assert.Equal("N0001", await SerialNumbers.NextAsync(context, "Note", "N"));
        Assert.Equal("N0002", await context.NextAsync("Note", "N"));
        // A key no migration seeded starts its own run.
        Assert.Equal("CBE/N0001", await context.NextAsync("Note:CBE", "CBE/N"));
        // The Note run goes on at N0003, untouched by the CBE run.
        Assert.Equal("N0003", await context.NextAsync("Note", "N"));
    }

    [Fact]
    public async Task Two_racing_saves_get_different_numbers()
    {
        using var file = new BooksFile();
        // Twelve notes are made with no serials, and each save assigns one.
        var notes = Enumerable.Range(0, 12).Select(i => new Note { Text = $"note {i}" }).ToList();

        // Saves on a key with no counter yet, half in a transaction of their own, half not.
        await Task.WhenAll(notes.Select((note, i) => Task.Run(async () =>
        {
            // Even indexes go through the factory's AddAsync, which sets the serial through the
            // delegate; odd ones are added on a context of their own.
            if (i % 2 == 0)
            {
                await file.AddAsync(note, "Note:CBE", "CBE/N", (n, serial) => n.SerialNumber = serial);
                return;
            }
            await using var context = file.CreateDbContext();
            await context.AddAndNumberAsync(note, "Note:CBE", "CBE/N");
        })));

        // Sorted, the serials must be exactly CBE/N0001 to CBE/N0012, with no gaps and no repeats.
        Assert.Equal(Enumerable.Range(1, 12).Select(n => $"CBE/N{n:D4}"), notes.Select(n => n.SerialNumber).Order());
        await using var check = file.CreateDbContext();
        Assert.Equal(12, await check.Notes.CountAsync());
    }

    /// <summary>
    /// Typed values are trimmed, upper-cased and stripped of separators, bare digits get the
    /// prefix, and the number is padded to four digits. Five digits stay as they are. Blank input,
    /// the prefix alone or another prefix gives null.
    /// </summary>
    [Theory]
    [InlineData("C0007", "C0007")]
    [InlineData(" c7 ", "C0007")]
    [InlineData("C-07", "C0007")]
    [InlineData("7", "C0007")]
    [InlineData("12345", "C12345")]
    [InlineData("", null)]
    [InlineData(null, null)]
    [InlineData("C", null)]
    [InlineData("X0007", null)]
    public void A_typed_serial_is_normalised(string? typed, string? stored) =>
        Assert.Equal(stored, SerialNumbers.Normalize(typed, "C"));
}
