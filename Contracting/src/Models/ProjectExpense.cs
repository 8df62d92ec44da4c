using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Best.Core.Entry;

namespace Contracting.Models;

/// <summary>A cost incurred on company work — distinct from a <see cref="Payment"/>. An expense
/// can be linked to a project, customer, proposal, supplier, purchase bill and stage;
/// <see cref="ExpenseType"/> decides which link is required.</summary>
public class ProjectExpense : SerialEntity
{
    /// <summary>
    /// Drives which link ExpenseLinkAttribute demands; other types leave every link optional.
    /// </summary>
    public ExpenseType ExpenseType { get; set; }

    /// <summary>The Project this cost was incurred against; required for
    /// <see cref="ExpenseType.ProjectExpense"/>.</summary>
    [ExpenseLink(ExpenseType.ProjectExpense, "The Project field is required.")]
    public int? ProjectId { get; set; }
    public Project? Project { get; set; }

    /// <summary>The Customer a cost relates to.</summary>
    public int? CustomerId { get; set; }
    public Customer? Customer { get; set; }

    /// <summary>The Proposal a cost relates to.</summary>
    public int? ProposalId { get; set; }
    public Proposal? Proposal { get; set; }

    /// <summary>The supplier being paid; required for
    /// <see cref="ExpenseType.SupplierPayment"/>.</summary>
    [ExpenseLink(ExpenseType.SupplierPayment, "Pick the supplier being paid.")]
    public int? SupplierId { get; set; }
    public Supplier? Supplier { get; set; }

    /// <summary>The supplier Bill this cost belongs to.</summary>
    public int? PurchaseBillId { get; set; }
    public PurchaseBill? PurchaseBill { get; set; }

    /// <summary>The project stage this cost is spent against. Optional.</summary>
    public int? StageId { get; set; }
    public ProjectStage? Stage { get; set; }

    /// <summary>
    /// Category is independent of ExpenseType.
    /// </summary>
    public ExpenseCategory Category { get; set; }
    public DateTime ExpenseDate { get; set; } = DateTime.Today;

    /// <summary>
    /// The lower bound rejects both zero and negatives; amounts below one cent also fail.
    /// </summary>
    [Range(0.01, double.MaxValue, ErrorMessage = "The Amount must be greater than zero.")]
    public decimal Amount { get; set; }

    [Required, StringLength(300)]
    public string Description { get; set; } = string.Empty;

    [StringLength(150)]
    public string? PaidTo { get; set; }

    public PaymentMethod PaymentMethod { get; set; }

    [StringLength(50)]
    public string? RefNo { get; set; }

    /// <summary>Zero-for-null mirrors of the nullable link FKs, for lookup columns that bind
    /// to zero; zero is written back as null. Not mapped.</summary>
    [NotMapped]
    public int ProjectIdOrZero { get => ProjectId.GetValueOrDefault(); set => ProjectId = value == 0 ? null : value; }

    [NotMapped]
    public int CustomerIdOrZero { get => CustomerId.GetValueOrDefault(); set => CustomerId = value == 0 ? null : value; }

    [NotMapped]
    public int ProposalIdOrZero { get => ProposalId.GetValueOrDefault(); set => ProposalId = value == 0 ? null : value; }

    [NotMapped]
    public int SupplierIdOrZero { get => SupplierId.GetValueOrDefault(); set => SupplierId = value == 0 ? null : value; }

    [NotMapped]
    public int PurchaseBillIdOrZero { get => PurchaseBillId.GetValueOrDefault(); set => PurchaseBillId = value == 0 ? null : value; }

    [NotMapped]
    public int StageIdOrZero { get => StageId.GetValueOrDefault(); set => StageId = value == 0 ? null : value; }
}

/// <summary>Requires the decorated id to be positive when the entry's <see cref="ExpenseType"/>
/// equals the type given to the constructor.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class ExpenseLinkAttribute : ValidationAttribute
{
    public ExpenseLinkAttribute(ExpenseType requiredFor, string message)
    {
        // One attribute instance per property, so each link can name its own type and message.
        _requiredFor = requiredFor;
        _message = message;
    }

    private readonly ExpenseType _requiredFor;
    private readonly string _message;

    /// <summary>
    /// Only the type given to the constructor enforces the link; any other type, or use on another
    /// class, passes.
    /// </summary>
    protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
    {
        var row = validationContext.ObjectInstance as ProjectExpense;
        if (row == null || row.ExpenseType != _requiredFor)
            return ValidationResult.Success;
        // A null id fails here, because a null boxed value is not an int.
        if (value is int i && i > 0)
            return ValidationResult.Success;
        // Names the member so the error shows against the decorated field.
        return new ValidationResult(_message, new[] { validationContext.MemberName! });
    }
}
