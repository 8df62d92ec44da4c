using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace HumanResource.Models;

/// <summary>
/// One ID card issued to an employee — permanent or temporary, with
/// its deactivation details and the cards it covers or replaces.
/// </summary>
public class IdCard : HrRecord
{
    public int EmployeeId { get; set; }

    public Employee? Employee { get; set; }

    /// <summary>
    /// Required rejects both empty and whitespace-only card numbers.
    /// </summary>
    [Required]
    [StringLength(30)] public string CardNumber { get; set; } = string.Empty;

    public IdCardType CardType { get; set; } = IdCardType.Permanent;

    public IdCardStatus Status { get; set; } = IdCardStatus.Active;

    [Column(TypeName = "date")]
    public DateTime IssueDate { get; set; }

    public IdCardDeactivationReason? DeactivationReason { get; set; }

    [StringLength(300)] public string? ReasonNote { get; set; }

    [Column(TypeName = "date")]
    public DateTime? DeactivatedDate { get; set; }

    /// <summary>The card a temporary card stands in for.</summary>
    public int? CoversCardId { get; set; }

    /// <summary>
    /// Both navigations point back at IdCard, a self-reference for the temporary card being covered
    /// and for the card being replaced.
    /// </summary>
    public IdCard? CoversCard { get; set; }

    /// <summary>The card this one replaces.</summary>
    public int? ReplacesCardId { get; set; }

    public IdCard? ReplacesCard { get; set; }

    [Column(TypeName = "date")]
    public DateTime? TemporaryExpiryDate { get; set; }

    public decimal? ReplacementFee { get; set; }

    [NotMapped] public bool IsActive => Status == IdCardStatus.Active;

    /// <summary>True for an active temporary card whose expiry date
    /// lies before <paramref name="today"/>.</summary>
    public bool IsOverdue(DateTime today) =>
        CardType == IdCardType.Temporary
        && Status == IdCardStatus.Active
        && TemporaryExpiryDate is DateTime expiry
        && expiry.Date < today.Date;

    /// <summary>Display text for a card status.</summary>
    public static string StatusLabel(IdCardStatus status) => status.ToString();
}
