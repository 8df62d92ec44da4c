using System.Linq;

namespace Education.Services;

/// <summary>
/// Everything a student owes, rolled into one figure.
///
/// A student can carry fees — money owed against the student record itself — at the
/// same time as library fines. Both are gathered here, together with the books still
/// out and any deposit held.
/// </summary>
public sealed record StudentDues(

    /// <summary>Money owed against the student record itself — fees, admin charges.</summary>
    decimal FeeBalance,

    /// <summary>Library fines owed.</summary>
    decimal LibraryFines,

    /// <summary>How many library books are still out unreturned.</summary>
    int BooksOut,

    /// <summary>A deposit taken and not yet reclaimed.</summary>
    decimal DepositHeld)
{
    /// <summary>Fee balance plus fines.</summary>
    public decimal Money => FeeBalance + LibraryFines;

    /// <summary>True when the student owes nothing and has nothing out.</summary>
    public bool Clear => Money == decimal.Zero && BooksOut == 0;

    /// <summary>A one-line note naming each charge that applies.</summary>
    public string Note => string.Join("; ", new[] {
        FeeBalance > 0 ? $"Fees {FeeBalance:N2}" : null,
        LibraryFines > 0 ? $"Library fine {LibraryFines:N2}" : null,
        BooksOut > 0 ? $"{BooksOut} library book(s) not returned" : null
    }.Where(p => p != null));
}
