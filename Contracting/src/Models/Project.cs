using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Best.Core.Entry;

namespace Contracting.Models;

public class Project : SerialEntity
{
    [Required, StringLength(150)]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Range rather than Required because an int is never null; zero counts as no customer picked.
    /// </summary>
    [Range(1, int.MaxValue, ErrorMessage = "The Customer field is required.")]
    public int CustomerId { get; set; }
    public Customer Customer { get; set; } = null!;

    /// <summary>
    /// Same trick for the enum: a value of zero is rejected as unselected.
    /// </summary>
    [Range(1, int.MaxValue, ErrorMessage = "The Category field is required.")]
    public ProjectCategory Category { get; set; }

    [StringLength(300)]
    public string? SiteAddress { get; set; }

    /// <summary>
    /// The upper bound only exists so Range can express "not negative"; null skips the check.
    /// </summary>
    [Range(0d, 9999999999999d, ErrorMessage = "The Cost per Sq Ft cannot be negative.")]
    public decimal? CostPerSquareFoot { get; set; }

    [Range(0d, 9999999999999d, ErrorMessage = "The Area cannot be negative.")]
    public decimal? AreaSquareFeet { get; set; }

    /// <summary>Length of the contracted project (three days, one week, one month, …) —
    /// stored as a number plus a unit.</summary>
    public int DurationValue { get; set; }

    public ProjectDurationUnit DurationUnit { get; set; }

    public ProjectStatus Status { get; set; }

    public DateTime ExpectedStartDate { get; set; } = DateTime.Today;

    /// <summary>Value-list display string — "serial no - name (customer)", or just
    /// "serial no - name" when the customer isn't loaded.</summary>
    [NotMapped]
    public string Display => Customer != null ? $"{SerialNumber} - {Name} ({Customer.Name})" : SerialNumber + " - " + Name;

    /// <summary>
    /// UTC, unlike ExpectedStartDate, which is a local calendar date.
    /// </summary>
    public DateTime CreatedDate { get; set; } = DateTime.UtcNow;

    public List<Proposal> Proposals { get; set; } = new();
    public List<Invoice> Invoices { get; set; } = new();
    public List<Receipt> Receipts { get; set; } = new();
    public List<ProjectExpense> Expenses { get; set; } = new();
    public List<PurchaseOrder> PurchaseOrders { get; set; } = new();
    public List<PurchaseBill> PurchaseBills { get; set; } = new();

    /// <summary>The project's stages — an ordered sequence with planned and actual start/finish
    /// dates, status and an edit-history trail.</summary>
    public List<ProjectStage> Stages { get; set; } = new();

    /// <summary>
    /// Computed elsewhere and never stored; null until something fills it in.
    /// </summary>
    [NotMapped]
    public decimal? OverallPercent { get; set; }
}
