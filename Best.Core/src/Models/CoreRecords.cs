using System.ComponentModel.DataAnnotations;

namespace Best.Core.Models;

/// <summary>One application setting kept in the core database, by key.</summary>
public class AppSetting
{
    [Key, StringLength(100)]
    public string Key { get; set; } = string.Empty;

    [StringLength(400)]
    public string? Value { get; set; }
}

/// <summary>Whether a role may open a page, as switched on the access-control page; pages without a row keep their own roles.</summary>
public class PageGrant
{
    public int Id { get; set; }

    [Required, StringLength(200)]
    public string Route { get; set; } = string.Empty;

    [Required, StringLength(256)]
    public string Role { get; set; } = string.Empty;

    public bool Allowed { get; set; }
}

/// <summary>A notice shown to signed-in users (everyone, or one role) until it is old.</summary>
public sealed record ServiceNotice(Guid Id, string Title, string Text, DateTimeOffset At, string? Link, string? Role = null);

/// <summary>An offer the vendor runs for a while; while it runs it is shown as a service notice.</summary>
public class CampaignOffer
{
    public int Id { get; set; }

    [Required, StringLength(150)]
    public string Title { get; set; } = string.Empty;

    [Required, StringLength(1000)]
    public string Text { get; set; } = string.Empty;

    [StringLength(400)]
    public string? Link { get; set; }

    public DateTime StartsUtc { get; set; }

    public DateTime EndsUtc { get; set; }
}

/// <summary>
/// A named set of business rules checked against a record sent as JSON. <see cref="Rules"/> is a
/// JSON array of rules: <c>{"field": "amount", "op": "&gt;", "value": 100000, "message": "...", "block": true}</c>.
/// </summary>
public class BusinessRuleSet
{
    public int Id { get; set; }

    [Required, StringLength(100)]
    public string Name { get; set; } = string.Empty;

    [StringLength(400)]
    public string Description { get; set; } = string.Empty;

    public bool Enabled { get; set; } = true;

    public string Rules { get; set; } = "[]";
}
