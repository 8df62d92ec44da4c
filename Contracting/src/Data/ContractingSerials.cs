namespace Contracting.Data;

/// <summary>
/// NumberSequence keys + prefixes for voucher numbering. <see cref="AllKeys"/> lists the
/// 8 voucher kinds: Supplier, Customer, Project, Proposal, Invoice, Receipt,
/// Expense, PurchaseBill. Each key starts at 1 (see OnModelCreating's seed).
/// </summary>
public static class ContractingSerials
{
    /// <summary>
    /// Each Key string must match a seeded NumberSequence row. Renaming a key means a new
    /// migration, or lookups for the new name find no row.
    /// </summary>
    public const string SupplierKey = "Supplier";
    public const string SupplierPrefix = "S";

    public const string CustomerKey = "Customer";
    public const string CustomerPrefix = "C";

    public const string ProjectKey = "Project";
    public const string ProjectPrefix = "P";

    public const string ProposalKey = "Proposal";
    /// <summary>
    /// Prefixes must stay distinct. "E" and "EX" share a first letter, so a parser should not tell
    /// them apart by their first character.
    /// </summary>
    public const string ProposalPrefix = "E";

    public const string InvoiceKey = "Invoice";
    public const string InvoicePrefix = "I";

    public const string ReceiptKey = "Receipt";
    public const string ReceiptPrefix = "R";

    public const string ExpenseKey = "Expense";
    public const string ExpensePrefix = "EX";

    public const string PurchaseBillKey = "PurchaseBill";
    public const string PurchaseBillPrefix = "PB";

    /// <summary>
    /// The OnModelCreating seed is built from this list, so a kind added here gets a counter row
    /// starting at 1 through the next migration.
    /// </summary>
    public static readonly string[] AllKeys =
    {
        SupplierKey, CustomerKey, ProjectKey, ProposalKey,
        InvoiceKey, ReceiptKey, ExpenseKey, PurchaseBillKey
    };
}
