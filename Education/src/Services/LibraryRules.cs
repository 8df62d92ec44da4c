using Education.Data;
using Education.Models;
using Microsoft.EntityFrameworkCore;

namespace Education.Services;

public static class LibraryRules
{
    /// Copies of a title still on the shelf.  Out and lost copies both remove one, so only returned
    /// issues give shelf space back.
    public static async Task<int> AvailableAsync(EducationDbContext context, int bookId, int exceptIssueId = 0,
                                                 CancellationToken cancellationToken = default)
    {
        var total = await context.Books.AsNoTracking().Where(b => b.Id == bookId)
            .Select(b => b.TotalCopies).FirstOrDefaultAsync(cancellationToken);
        // The exceptIssueId issue is left out so that re-saving an issue does not count its own
        // copy against it; a title with no row gives a total of 0 and so a negative or zero count.
        var gone = await context.BookIssues.CountAsync(i => i.BookId == bookId && i.Id != exceptIssueId
                                                          && (i.Status == BookIssueStatus.Issued || i.Status == BookIssueStatus.Lost),
                                                       cancellationToken);
        return total - gone;
    }

    /// Copies on the shelf of every title, for the book list to show availability without one query per
    /// book.
    public static async Task<Dictionary<int, int>> AvailableAsync(EducationDbContext context, CancellationToken cancellationToken = default)
    {
        // Counting is done in memory after loading only the book ids; titles with no issues out
        // fall back to 0 gone, so they show their full TotalCopies.
        var gone = (await context.BookIssues.AsNoTracking()
                           .Where(i => i.Status == BookIssueStatus.Issued || i.Status == BookIssueStatus.Lost)
                           .Select(i => i.BookId).ToListAsync(cancellationToken))
                   .GroupBy(id => id).ToDictionary(g => g.Key, g => g.Count());
        var books = await context.Books.AsNoTracking().Select(b => new { b.Id, b.TotalCopies }).ToListAsync(cancellationToken);
        return books.ToDictionary(b => b.Id, b => b.TotalCopies - gone.GetValueOrDefault(b.Id));
    }

    /// The fine an issue runs up to: nothing while the book is out and still within the loan, a daily
    /// fine once it is past its due date, the full price of the book when it is lost.
    public static decimal Fine(BookIssue issue, decimal bookPrice, EduSettings settings, DateTime today)
    {
        // A lost copy is charged the rounded book price, however late it was.
        if (issue.Status == BookIssueStatus.Lost)
            return FeeRules.Round(bookPrice);

        // A returned copy is fined up to its return date, or up to today if the date is missing; a
        // copy still out is fined up to today. Example: due the 10th, returned the 13th, fine per
        // day 5 gives 3 × 5 = 15.
        var date = issue.Status == BookIssueStatus.Returned ? (issue.ReturnDate ?? today) : today;
        var overdue = (date.Date - issue.DueDate.Date).Days;
        return overdue <= 0 ? 0 : FeeRules.Round(overdue * settings.LibraryFinePerDay);
    }

    /// What a return settles: a copy not lost is Returned once it has a return date, and the fine is
    /// worked out again; with no fine nothing is paid or waived, and an unpaid fine keeps no payment.
    public static void Apply(BookIssue issue, decimal bookPrice, EduSettings settings, DateTime today)
    {
        // A lost status is kept even when a return date is filled in.
        if (issue.Status != BookIssueStatus.Lost)
            issue.Status = issue.ReturnDate is null ? BookIssueStatus.Issued : BookIssueStatus.Returned;
        issue.FineAmount = Fine(issue, bookPrice, settings, today);

        // With no fine there is nothing to pay or waive, so both flags are cleared before the
        // payment details are cleared.
        if (issue.FineAmount == 0)
            issue.FinePaid = issue.FineWaived = false;
        if (!issue.FinePaid)
        {
            issue.FinePaidOn = null;
            issue.FinePayMode = null;
        }
    }

    /// <summary>
    /// Besides listing problems this clears the payment date and mode of an unpaid fine, so the
    /// issue passed in is changed.
    /// </summary>
    public static async Task<List<string>> IssueProblemsAsync(EducationDbContext context, BookIssue issue,
                                                              CancellationToken cancellationToken = default)
    {
        var problems = new List<string>();
        if (issue.DueDate.Date < issue.IssueDate.Date)
            problems.Add("The due date cannot be before the issue date.");
        if (issue.ReturnDate is { } returned && returned.Date < issue.IssueDate.Date)
            problems.Add("The return date cannot be before the issue date.");
        if (issue.FinePaid && issue.FineWaived)
            problems.Add("A fine is either paid or waived, not both.");
        if (issue.FineWaived && string.IsNullOrWhiteSpace(issue.Remarks))
            problems.Add("Say in Remarks why the fine is waived.");
        if (!issue.FinePaid)
        {
            issue.FinePaidOn = null;
            issue.FinePayMode = null;
        }
        else
        {
            if (issue.FinePaidOn is null)
                problems.Add("Give the date the fine was paid.");
            else if (issue.FinePaidOn.Value.Date < issue.IssueDate.Date)
                problems.Add("The fine cannot be paid before the book was issued.");
            if (issue.FinePayMode is null)
                problems.Add("Pick how the fine was paid.");
        }
        // A returned issue needs no free copy; for any other the issue's own copy is excluded from
        // the count, so editing an existing issue does not report the shelf as empty.
        if (issue.BookId > 0 && issue.Status != BookIssueStatus.Returned
            && await AvailableAsync(context, issue.BookId, issue.Id, cancellationToken) <= 0)
        {
            problems.Add("No copy of this book is on the shelf.");
        }
        return problems;
    }

    public static async Task<string?> BookProblemAsync(EducationDbContext context, Book book,
                                                       CancellationToken cancellationToken = default)
    {
        // A new book (Id 0) matches no issues and is never refused; a saved one may not own fewer
        // copies than are out or lost.
        var gone = await context.BookIssues.CountAsync(i => i.BookId == book.Id
                                                          && (i.Status == BookIssueStatus.Issued || i.Status == BookIssueStatus.Lost),
                                                       cancellationToken);
        return book.Id != 0 && book.TotalCopies < gone
            ? $"{gone} copies are out or lost - the copies owned cannot be fewer." : null;
    }
}
