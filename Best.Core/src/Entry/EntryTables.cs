using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;

namespace Best.Core.Entry;

/// <summary>One running counter: the next number to hand out under a key.</summary>
public class NumberSequence
{
    [Key, StringLength(100)]
    public string Key { get; set; } = string.Empty;

    public int NextValue { get; set; } = 1;
}

/// <summary>A form a user saved half-filled, to finish later.</summary>
public class FormDraft
{
    public int Id { get; set; }

    [StringLength(256)]
    public string UserName { get; set; } = string.Empty;

    /// <summary>Which form the draft belongs to.</summary>
    [StringLength(100)]
    public string FormKey { get; set; } = string.Empty;

    [StringLength(200)]
    public string Label { get; set; } = string.Empty;

    /// <summary>The form's values as JSON.</summary>
    public string Json { get; set; } = string.Empty;

    public DateTime SavedUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>A module context the shared entry code numbers and drafts in.</summary>
public interface IEntryDbContext
{
    DbSet<NumberSequence> NumberSequences { get; }

    DbSet<FormDraft> FormDrafts { get; }
}
