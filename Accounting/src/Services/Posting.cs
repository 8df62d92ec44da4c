using Accounting.Data;
using Accounting.Models;
using Best.Core.Entry;
using Microsoft.EntityFrameworkCore;

namespace Accounting.Services;

/// <summary>
/// Raised when a voucher cannot be posted; <see cref="Problems"/> lists the reasons.
/// </summary>
public sealed partial class PostingException : Exception
{
    public IReadOnlyList<string> Problems { get; }

    /// <summary>
    /// A single reason is wrapped as a one-item list, so Problems always holds at least one entry
    /// on this path.
    /// </summary>
    public PostingException(string problem) : this(new string[] { problem })
    {
    }
}

/// <param name="VoucherId">The new voucher's id.</param>
/// <param name="VoucherNumber">The serial number the books assigned.</param>
/// <param name="Total">The debit total of the posted voucher.</param>
public sealed record PostingResult(int VoucherId, string VoucherNumber, decimal Total);
