/*
 * One advertisement expense entry, shaped like the administrative one, dated UTC now by default.
 */
namespace Contracting.Models;

public class AdvertisementExpense
{
    public int Id { get; set; }
    public DateTime ExpenseDate { get; set; } = DateTime.UtcNow;
    public string Description { get; set; } = string.Empty;
    public decimal Amount { get; set; }
}
