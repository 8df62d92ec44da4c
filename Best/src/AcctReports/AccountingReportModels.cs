/*
 * Builds a printed accounting register from a page request. The request is an AcctReportRequest
 * holding the register kind, the date range and the filters. Create dispatches on the kind to the
 * matching BookReports method, which returns the rows. For some kinds it also replaces the title
 * or period line, or adds an explanatory footer. It then packs the letterhead, titles and footer
 * into an AcctReportHeader and hands the header, kind and rows to AccountingReportLayouts.Create.
 */
using Accounting.Reports;
using Contracting.Models;

namespace Best.AcctReports;

/// <summary>What the page asks for: which register, and the period/filters that go with it.</summary>
public sealed record AcctReportRequest(
    AcctReportKind Kind,
    DateTime From,
    DateTime To,
    IReadOnlyCollection<int>? HeadIds = null,
    bool IncludeCashBank = false,
    int? CostCentreId = null
);

/// <summary>
/// Builds the paper report for an accounting register. Nothing is computed here — every total that appears was
/// computed by Accounting.Reports.BookReports.
/// </summary>
public static class AccountingReportFactory
{
    /// <summary>
    /// Formats with the invariant culture so the month abbreviation is the same whatever culture
    /// the thread runs under.
    /// </summary>
    private static string Date(DateTime date) => date.ToString("dd-MMM-yyyy", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The address and contact lines for the letterhead.</summary>
    public static (string Address, string Contact) Letterhead(CompanyProfile company)
    {
        // Blank address parts are skipped and the rest trimmed, so missing lines leave no empty
        // gaps; with every part blank the address is an empty string.
        string address = string.Join("\n", new[] { company.AddressLine1, company.AddressLine2, company.City }.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s!.Trim()));
        var contact = new List<string>();
        if (!string.IsNullOrWhiteSpace(company.Gstin)) contact.Add("GSTIN: " + company.Gstin);
        if (!string.IsNullOrWhiteSpace(company.Phone)) contact.Add("Ph: " + company.Phone);
        // The email goes in unlabelled, unlike the GSTIN and phone lines.
        if (!string.IsNullOrWhiteSpace(company.Email)) contact.Add(company.Email!);
        return (address, string.Join("\n", contact));
    }

    public static DevExpress.XtraReports.UI.XtraReport Create(AcctReportRequest request, BookData data, CompanyProfile company, string brandColor,
        Microsoft.Extensions.Logging.ILogger? logger = null)
    {
        var (address, contact) = Letterhead(company);
        // Starts from the layout's default title for the kind; the receipts and payments branch
        // overrides it.
        string title = AccountingReportLayouts.DefaultTitle(request.Kind);
        string period = $"For the period {Date(request.From)} to {Date(request.To)}";
        string? footer = null;

        // Typed as a non-generic list so each branch can hand over its own row list to the one
        // layout call.
        System.Collections.IList rows;
        switch (request.Kind)
        {
            case AcctReportKind.DayBook:
            {
                var day = BookReports.DayBook(data, request.From, request.To);
                rows = day.Rows;
                // The day book result carries its own receipt and payment totals, which this
                // footer only formats to two decimals.
                footer = $"During the period:  Receipts - cash {day.ReceiptsCash:N2}, bank {day.ReceiptsBank:N2}.   " +
                         $"Payments - cash {day.PaymentsCash:N2}, bank {day.PaymentsBank:N2}.   " +
                         $"({day.Days.Count} day(s) with entries; withdrawals and deposits are on both sides.)";
                break;
            }
            case AcctReportKind.GeneralLedger:
            {
                rows = BookReports.GeneralLedger(data, request.From, request.To, request.HeadIds, request.IncludeCashBank);
                footer = "Debit = what the old program called \"To\" (paid to the account), Credit = \"By\" (received into it). " +
                         "The closing balance is the balancing figure, so both sides total the same.";
                break;
            }
            case AcctReportKind.BankLedger:
            {
                rows = BookReports.BankLedger(data, request.From, request.To, request.HeadIds);
                footer = "Debit = money into the bank, Credit = money out of it.";
                break;
            }
            case AcctReportKind.ReceiptsAndPayments:
            {
                title = "RECEIPTS AND PAYMENTS ACCOUNT";
                rows = BookReports.ReceiptsAndPayments(data, request.From, request.To);
                footer = "Only entries that moved cash or bank are counted; each account is shown net on one side. " +
                         "Opening balances + receipts = payments + closing balances.";
                break;
            }
            case AcctReportKind.BankBalances:
            {
                // Balances as on the end date only.
                period = "As on " + Date(request.To);
                rows = BookReports.BankBalances(data, request.To);
                break;
            }
            case AcctReportKind.AccountHeadList:
            {
                // The account head list replaces the date range with a count of the heads in the
                // data.
                period = $"{data.Heads.Count} account(s)";
                rows = BookReports.AccountHeadList(data);
                break;
            }
            case AcctReportKind.DeficitDays:
            {
                var deficits = BookReports.DeficitDays(data, request.From, request.To);
                rows = deficits;
                // The footer wording depends on whether any deficit day was found.
                footer = deficits.Count == 0
                    ? "No day in this period ended with cash or bank below zero."
                    : $"{deficits.Count} day(s) ended with less than nothing in cash or bank - more was paid out than there was.";
                break;
            }
            // Any kind not matched above, trial balance included, falls through to the trial
            // balance rows with no footer.
            default: // Trial balance.
            {
                rows = BookReports.TrialBalance(data, request.From, request.To);
                break;
            }
        }

        // The year label and cost centre come from the book data, not from the request.
        var header = new AcctReportHeader(company.Name, address, contact, title, period, "FY " + data.Year.Name, data.CostCentreName, brandColor, footer);
        return AccountingReportLayouts.Create(request.Kind, header, rows, logger);
    }
}
