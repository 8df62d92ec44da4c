using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Best.Core.Entry;

namespace Contracting.Models;

public class Receipt : SerialEntity
{
    /// <summary>
    /// The project the money is for, for a project receipt. Either this or
    /// <see cref="CustomerId"/> must be set.
    /// </summary>
    [ProjectOrCustomer]
    public int? ProjectId { get; set; }

    public Project? Project { get; set; }

    /// <summary>
    /// The customer the money came from, for a direct-customer advance. Null for
    /// an ordinary project receipt.
    /// </summary>
    public int? CustomerId { get; set; }

    public Customer? Customer { get; set; }
    public int? ProposalId { get; set; }
    public Proposal? Proposal { get; set; }

    /// <summary>
    /// Zero stands for none and is stored as null, the same for the customer and proposal below.
    /// </summary>
    [NotMapped]
    public int ProjectIdOrZero
    {
        get => ProjectId.GetValueOrDefault();
        set => ProjectId = value == 0 ? null : value;
    }

    [NotMapped]
    public int CustomerIdOrZero
    {
        get => CustomerId.GetValueOrDefault();
        set => CustomerId = value == 0 ? null : value;
    }

    [NotMapped]
    public int ProposalIdOrZero
    {
        get => ProposalId.GetValueOrDefault();
        set => ProposalId = value == 0 ? null : value;
    }

    /// <summary>
    /// The customer the money came off - on an advance the customer named
    /// directly, otherwise the one the project belongs to. Null only while
    /// neither is chosen yet.
    /// </summary>
    public Customer? PayerCustomer => Customer ?? Project?.Customer;

    /// <summary>
    /// The invoice this money is against. Optional, since a part payment need
    /// not be allocated against a bill at all.
    /// </summary>
    public int? InvoiceId { get; set; }

    public Invoice? Invoice { get; set; }

    /// <summary>
    /// Gives the same check as the ProjectOrCustomer attribute, with the same message.
    /// </summary>
    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
    {
        // Null or zero both count as not chosen.
        if (ProjectId is not > 0 && CustomerId is not > 0)
            yield return new ValidationResult("Pick the project, or the customer the money came from.",
                new[] { nameof(ProjectId) });
    }

    [Range(0.01, double.MaxValue,
        ErrorMessage = "The Amount must be greater than zero.")]
	public decimal Amount { get; set; }

    public DateTime ReceiptDate { get; set; } = DateTime.Today;

    /// <summary>
    /// How the money came in.
    /// </summary>
    public PaymentMethod PaymentMethod { get; set; } = PaymentMethod.Bank;

    [StringLength(50)]
    public string? RefNo { get; set; }

    [StringLength(200)]
    public string? Remarks { get; set; }

    /// <summary>
    /// Whether bank details are printed on the receipt - the same switch an invoice has.
    /// </summary>
    public bool ShowBankDetails { get; set; } = true;
}
