/*
 * Turns a proposal, invoice or receipt plus the company profile into a filled report object ready
 * to render. Each public builder starts from Letterhead, which creates a DocumentReportData
 * holding only the company header. The builder then fills the recipient block, meta text, line
 * rows, totals and bank details through shared private helpers. Last, it creates the report with
 * ReportTemplates.Create, passes the data with SetData and sets DisplayName. IndianCurrency
 * supplies every printed amount, using fixed en-IN digit grouping, and spells amounts in words
 * with Crore and Lakh; Invoice also appends AdvanceLines to deduct receipts under the total.
 */
using System.Globalization;
using Contracting.Models;
using Contracting.Reports;

namespace Best.Components.Pages.ContractingModule;

/// <summary>
/// Builds the DevExpress document reports: proposal, invoice, receipt. Each one
/// snapshots the company letterhead and renders a <c>*XtraReport</c>.
/// </summary>
public static class DocumentReports
{
    /// <summary>The proposal / estimate, label-free.</summary>
    public static ProposalXtraReport Proposal(Proposal proposal, CompanyProfile company, string? brandColor = null)
    {
        var data = Letterhead(company, "PROPOSAL");
        // The caller's brand colour wins; the literal is used only when none is passed.
        data.BrandColor = brandColor ?? "#5F368D";
        // The phone line appears only for a prospect with no linked project; the GSTIN argument is
        // null, so proposals never print a GSTIN line.
        data.ToText = ToBlock(proposal.CustomerNameWithLocation,
            proposal.Project?.Customer?.Address, proposal.Project is null ? proposal.ProspectPhone : null, null,
            proposal.Project);
        data.MetaText = $"Proposal No: {proposal.SerialNumber}\n" +
                        $"Date: {proposal.ProposalDate:d}\n" +
                        $"Status: {proposal.Status.ToString().ToUpperInvariant()}";
        data.Lines = LineRows(proposal.Lines);
        data.Totals.Add(new DocumentReportLine("GRAND TOTAL", IndianCurrency.Format(proposal.Total), true));
        data.ScheduleTitle = "Payment Schedule";
        // Milestone rounds each share on its own, and the percents are not checked to add up to
        // 100. For 1000.01 at 50/30/20, the shares round to 500.00, 300.00 and 200.00, so they sum
        // to 1000.00 while the printed total is 1000.01.
        data.Schedule.Add(new DocumentReportLine($"Initial Advance ({proposal.AdvancePercent}%)", IndianCurrency.Format(Milestone(proposal.Total, proposal.AdvancePercent))));
        data.Schedule.Add(new DocumentReportLine($"On Work Progress ({proposal.ProgressPercent}%)", IndianCurrency.Format(Milestone(proposal.Total, proposal.ProgressPercent))));
        data.Schedule.Add(new DocumentReportLine($"On Completion ({proposal.CompletionPercent}%)", IndianCurrency.Format(Milestone(proposal.Total, proposal.CompletionPercent))));
        data.Schedule.Add(new DocumentReportLine("Estimated Project Total", IndianCurrency.Format(proposal.Total), true));
        // Both the per-document flag and the company's stored bank details are needed; BankDetails
        // returns null when the company has none.
        data.BankDetails = proposal.ShowBankDetails ? BankDetails(company) : null;
        data.Notes = Blank(proposal.Notes);
        data.Disclaimer = "This is a tentative estimate. The final amount may vary with the actual measurements and work carried out.";

        // SetData must run on the template instance before it is returned, and DisplayName names
        // the document by serial and customer.
        var report = ReportTemplates.Create<ProposalXtraReport>("Proposal");
        report.SetData(data);
        report.DisplayName = ReportTitle.Of(proposal.SerialNumber, proposal.CustomerName);
        return report;
    }

    /// <summary>The tax invoice.</summary>
    public static InvoiceXtraReport Invoice(Invoice invoice, CompanyProfile company, string? brandColor = null)
    {
        // The "TAX INVOICE" title and place of supply need both the invoice's GST flag and a
        // GST-registered company. The GST rows below test only invoice.IncludesGst.
        var tax = invoice.IncludesGst && company.IsGstRegistered;
        var data = Letterhead(company, tax ? "TAX INVOICE" : "INVOICE");
        data.BrandColor = brandColor ?? "#5F368D";
        // Unlike proposals, an invoice always prints a GSTIN line and shows "NIL" when the
        // customer has none.
        data.ToText = ToBlock(invoice.Customer?.NameWithLocation ?? string.Empty,
            invoice.Customer?.Address,
            null, "GSTIN: " + (string.IsNullOrWhiteSpace(invoice.CustomerGstin) ? "NIL" : invoice.CustomerGstin),
            invoice.Project);
        data.MetaText = $"Invoice No: {invoice.SerialNumber}\nDate: {invoice.InvoiceDate:d}";
        if (tax)
        {
            // Place of supply is taken from the company's state fields, not the customer's.
            data.MetaText += $"\nPlace of Supply: {company.StateName} ({company.StateCode})";
        }
        // Each item line gets its own "(GST n%)" suffix only on multi-rate GST invoices.
        data.Lines = LineRows(invoice.Lines, several: invoice.IncludesGst && invoice.SeveralRates);
        // With tax-inclusive pricing, the subtotal row is labelled as the value before GST.
        data.Totals.Add(new DocumentReportLine(invoice.IncludesGst && invoice.TaxInclusive ? "Taxable Value (excl. GST)" : "Subtotal",
            IndianCurrency.Format(invoice.SubTotal)));
        // There are three GST layouts: multi-rate with a computed per-rate breakup, multi-rate
        // with manually edited totals printed without rates, and single-rate with the percent
        // taken from the invoice fields.
        if (invoice.IncludesGst && invoice.SeveralRates && !invoice.TaxEditedManually)
        {
            // One line per rate, rate printed in the label.
            invoice.Recalculate();
            // Recalculate runs first so that TaxBreakup is read after it. Each bucket gives one
            // IGST row, or a CGST and an SGST row.
            foreach (var bucket in invoice.TaxBreakup)
            {
                if (invoice.InterState)
                {
                    data.Totals.Add(new DocumentReportLine(
                        $"IGST {bucket.Rate:0.##}% on {IndianCurrency.Format(bucket.Taxable)}",
                        IndianCurrency.Format(bucket.Igst)));
                }
                else
                {
                    // Intra-state tax splits each rate in half, and the 0.## format drops trailing
                    // zeros. An 18% bucket prints two 9% rows, and a 5% bucket prints two 2.5%
                    // rows.
                    data.Totals.Add(new DocumentReportLine(
                        $"CGST {bucket.Rate / 2:0.##}% on {IndianCurrency.Format(bucket.Taxable)}",
                        IndianCurrency.Format(bucket.Cgst)));
                    data.Totals.Add(new DocumentReportLine(
                        $"SGST {bucket.Rate / 2:0.##}% on {IndianCurrency.Format(bucket.Taxable)}",
                        IndianCurrency.Format(bucket.Sgst)));
                }
            }
        }
        else if (invoice.IncludesGst && invoice.SeveralRates)
        {
            // Manually edited split - the printed rows follow the edited amounts.
            if (invoice.InterState)
            {
                data.Totals.Add(new DocumentReportLine("IGST", IndianCurrency.Format(invoice.IgstAmount)));
            }
            else
            {
                data.Totals.Add(new DocumentReportLine("CGST", IndianCurrency.Format(invoice.CgstAmount)));
                data.Totals.Add(new DocumentReportLine("SGST", IndianCurrency.Format(invoice.SgstAmount)));
            }
        }
        else if (invoice.IncludesGst)
        {
            if (invoice.InterState)
            {
                data.Totals.Add(new DocumentReportLine($"IGST {invoice.IgstPercent}%", IndianCurrency.Format(invoice.IgstAmount)));
            }
            else
            {
                data.Totals.Add(new DocumentReportLine($"CGST {invoice.CgstPercent}%", IndianCurrency.Format(invoice.CgstAmount)));
                data.Totals.Add(new DocumentReportLine($"SGST {invoice.SgstPercent}%", IndianCurrency.Format(invoice.SgstAmount)));
            }
        }
        // Any non-zero amount, negative included, gets a row. A blank label falls back to a
        // default caption, and other labels are trimmed.
        if (invoice.OtherChargesAmount != 0)
        {
            // The caption the Invoices page shows (Invoices.OtherChargesCaption; the page is not built with the server yet).
            data.Totals.Add(new DocumentReportLine(string.IsNullOrWhiteSpace(invoice.OtherChargesLabel) ? "Other tax / charges" : invoice.OtherChargesLabel.Trim(), IndianCurrency.Format(invoice.OtherChargesAmount)));
        }
        // Round off is printed only when non-zero and keeps its sign through Format.
        if (invoice.RoundOff != 0)
        {
            data.Totals.Add(new DocumentReportLine("Round off", IndianCurrency.Format(invoice.RoundOff)));
        }
        data.Totals.Add(new DocumentReportLine("TOTAL AMOUNT", IndianCurrency.Format(invoice.TotalAmount), true));
        // Advance deductions and the balance row come after TOTAL AMOUNT, so the total printed in
        // words stays the full invoice value.
        data.Totals.AddRange(AdvanceLines(invoice));
        data.AmountInWords = IndianCurrency.InWords(invoice.TotalAmount);
        data.BankDetails = invoice.ShowBankDetails ? BankDetails(company) : null;
        data.NotesTitle = "Notes & Terms";
        data.Notes = Blank(invoice.Notes);
        data.LeftSignature = "Received by";

        var report = ReportTemplates.Create<InvoiceXtraReport>("Invoice");
        report.SetData(data);
        report.DisplayName = ReportTitle.Of(invoice.SerialNumber, invoice.Customer?.Name);
        return report;
    }

    /// <summary>
    /// Each advance taken against the invoice, deducted under the total, then the balance
    /// due (or the excess, if the receipts overshot).
    /// </summary>
    public static IReadOnlyList<DocumentReportLine> AdvanceLines(Invoice invoice)
    {
        // With no receipts, nothing is returned, so no BALANCE DUE row is printed either.
        if (invoice.Receipts.Count == 0)
        {
            return Array.Empty<DocumentReportLine>();
        }

        // Receipts on the same date are ordered by Id, so the deduction rows come out in a fixed
        // order.
        var lines = invoice.Receipts
            .OrderBy(r => r.ReceiptDate).ThenBy(r => r.Id)
            .Select(r => new DocumentReportLine(
                $"Less: Advance received ({r.SerialNumber}, {r.ReceiptDate:d})",
                IndianCurrency.Format(r.Amount)))
            .ToList();

        // The sign only picks the label, and the amount prints as an absolute value. For a total
        // of 10,000 and receipts of 4,000 and 7,000, the balance is -1,000, which prints as
        // "EXCESS ADVANCE" 1,000.00.
        var balance = invoice.TotalAmount - invoice.Receipts.Sum(r => r.Amount);
        lines.Add(new DocumentReportLine(
            balance < 0 ? "EXCESS ADVANCE" : "BALANCE DUE",
            IndianCurrency.Format(Math.Abs(balance)),
            true));
        return lines;
    }

    /// <summary>A receipt - money received from a customer.</summary>
    public static ReceiptXtraReport Receipt(Receipt receipt, CompanyProfile company, string? brandColor = null)
    {
        var data = Letterhead(company, "RECEIPT");
        data.BrandColor = brandColor ?? "#5F368D";
        var payer = receipt.PayerCustomer;
        // A receipt has no addressee block; the payer appears as the first particulars row
        // instead.
        data.ToText = string.Empty;
        data.MetaText = $"Receipt No: {receipt.SerialNumber}\nDate: {receipt.ReceiptDate:d}\nPAYMENT RECEIVED";
        data.Particulars.Add(new DocumentReportLine("Received with thanks from", payer?.NameWithLocation ?? string.Empty, true));
        // The amount cell holds two lines: the figure with the currency symbol, then the same
        // amount in words.
        data.Particulars.Add(new DocumentReportLine("Amount", IndianCurrency.FormatWithSymbol(receipt.Amount) + "\n" + IndianCurrency.InWords(receipt.Amount), true));
        data.Particulars.Add(new DocumentReportLine("Payment Mode", Best.Controls.EnumOption<PaymentMethod>.Label(receipt.PaymentMethod)));
        if (!string.IsNullOrWhiteSpace(receipt.RefNo))
        {
            data.Particulars.Add(new DocumentReportLine("Ref No", receipt.RefNo!));
        }
        // Remarks replace the default wording when present. Otherwise the text depends on whether
        // the receipt is linked to an invoice.
        data.Particulars.Add(new DocumentReportLine("Towards",
            string.IsNullOrWhiteSpace(receipt.Remarks)
                ? (receipt.Invoice is null ? "Advance" : "Invoice payment")
                : receipt.Remarks!));

        if (receipt.Project != null)
        {
            data.Particulars.Add(new DocumentReportLine(
                "Project",
                $"{receipt.Project.Name} ({Best.Controls.EnumOption<ProjectCategory>.Label(receipt.Project.Category)})"));
        }

        if (receipt.Invoice != null)
        {
            // The linked invoice's full total is shown, not the outstanding balance.
            data.Particulars.Add(new DocumentReportLine(
                "Against Invoice",
                $"{receipt.Invoice.SerialNumber} dated {receipt.Invoice.InvoiceDate:d} for {IndianCurrency.FormatWithSymbol(receipt.Invoice.TotalAmount)}"));
        }
        data.BankDetails = receipt.ShowBankDetails ? BankDetails(company) : null;

        var report = ReportTemplates.Create<ReceiptXtraReport>("Receipt");
        report.SetData(data);
        report.DisplayName = ReportTitle.Of(receipt.SerialNumber, receipt.PayerCustomer?.Name);
        return report;
    }

    private static DocumentReportData Letterhead(CompanyProfile company, string title)
    {
        var contact = new List<string>();
        if (!string.IsNullOrWhiteSpace(company.Gstin))
        {
            contact.Add("GSTIN: " + company.Gstin);
        }
        if (!string.IsNullOrWhiteSpace(company.Phone))
        {
            contact.Add("Ph: " + company.Phone);
        }
        if (!string.IsNullOrWhiteSpace(company.Email))
        {
            contact.Add(company.Email!);
        }

        return new DocumentReportData
        {
            Title = title,
            CompanyName = company.Name,
            Tagline = company.Tagline,
            AddressLines = string.Join("\n",
                new[] { company.AddressLine1, company.AddressLine2, company.City }.Where(s => !string.IsNullOrWhiteSpace(s))),
            ContactLines = string.Join("\n", contact),
        };
    }

    /// <summary>
    /// The "To:" line is always written, even for an empty name. Address and phone are skipped when
    /// blank, but gstin is skipped only when null, because callers pass an already-labelled string.
    /// </summary>
    private static string ToBlock(string name, string? address, string? phone, string? gstin, Project? project)
    {
        var lines = new List<string> { "To: " + name };
        if (!string.IsNullOrWhiteSpace(address))
        {
            lines.Add(address!);
        }
        if (!string.IsNullOrWhiteSpace(phone))
        {
            lines.Add("Phone: " + phone);
        }
        if (gstin is not null)
        {
            lines.Add(gstin);
        }
        if (project is not null)
        {
            if (!string.IsNullOrWhiteSpace(project.SiteAddress))
            {
                lines.Add("Site: " + project.SiteAddress);
            }
            lines.Add($"Project: {project.Name} ({Best.Controls.EnumOption<ProjectCategory>.Label(project.Category)})");
        }
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Rows are sorted by SortOrder before numbering. Section headers are upper-cased, get no
    /// serial number and do not advance the counter, so header, item, item, header, item are
    /// numbered 1, 2, 3.
    /// </summary>
    private static List<DocumentLineRow> LineRows(IEnumerable<DocumentLine> lines, bool several = false)
    {
        var number = 0;
        // The counter is captured by the lambda, and ToList enumerates once, so each row is
        // numbered exactly once.
        return lines.OrderBy(l => l.SortOrder).Select(l =>
        {
            if (l.IsSectionHeader)
            {
                return new DocumentLineRow { Description = l.Description.ToUpperInvariant(), IsSectionHeader = true };
            }
            return new DocumentLineRow
            {
                SlNo = (++number).ToString(),
                Description = several && l is InvoiceLine invoiceLine
                    ? $"{l.Description} (GST {invoiceLine.GstPercent:0.##}%)"
                    : l.Description,
                Measurement = (IndianCurrency.Format(l.Quantity) + " " + l.Unit).Trim(),
                Rate = IndianCurrency.Format(l.Rate),
                Amount = IndianCurrency.Format(l.Amount),
            };
        }).ToList();
    }

    /// <summary>
    /// Only the UPI line is optional. Once HasBankDetails is true, the five account fields print
    /// even if some are empty.
    /// </summary>
    private static string? BankDetails(CompanyProfile company)
    {
        if (!company.HasBankDetails)
        {
            return null;
        }
        var lines = new List<string>
        {
            "Account Holder: " + company.BankAccountName,
            "Bank: " + company.BankName,
            "Branch: " + company.BankBranch,
            "Account No: " + company.BankAccountNumber,
            "IFSC Code: " + company.BankIfsc,
        };
        if (!string.IsNullOrWhiteSpace(company.UpiId))
        {
            lines.Add("UPI: " + company.UpiId);
        }
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Math.Round with no mode uses banker's rounding, so 500.005 becomes 500.00 rather than
    /// 500.01.
    /// </summary>
    private static decimal Milestone(decimal total, decimal percent) => Math.Round(total * percent / 100m, 2);

    /// <summary>
    /// Blank or whitespace notes become null, and other text is trimmed.
    /// </summary>
    private static string? Blank(string? text) => string.IsNullOrWhiteSpace(text) ? null : text!.Trim();
}

/// <summary>
/// Format always groups digits the Indian way through a fixed culture. Symbol follows the current
/// thread culture, so FormatWithSymbol combines the two sources.
/// </summary>
public static class IndianCurrency
{
    /// <summary>Indian digit grouping - <c>1,50,000.00</c>. Amounts are in rupees (decimal).</summary>
    public static string Format(decimal amount) => amount.ToString("#,##0.00", India);

    private static readonly CultureInfo India = CultureInfo.GetCultureInfo("en-IN");

    /// <summary>The current culture's currency symbol.</summary>
    public static string Symbol => CultureInfo.CurrentCulture.NumberFormat.CurrencySymbol;

    public static string FormatWithSymbol(decimal amount) => $"{Symbol} {Format(amount)}";

    /// <summary>
    /// Ones covers every value below twenty. Tens is indexed by the tens digit, and its first two
    /// slots are never read because values below twenty use Ones.
    /// </summary>
    private static readonly string[] Ones =
    {
        "", "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine",
        "Ten", "Eleven", "Twelve", "Thirteen", "Fourteen", "Fifteen", "Sixteen",
        "Seventeen", "Eighteen", "Nineteen",
    };
    private static readonly string[] Tens =
        { "", "", "Twenty", "Thirty", "Forty", "Fifty", "Sixty", "Seventy", "Eighty", "Ninety" };

    /// <summary>Amount in words - Indian numbering (Lakh / Crore), rupees and paise.</summary>
    public static string InWords(decimal amount)
    {
        // The sign is dropped and the amount rounded to paise before splitting. For 1,50,000.50
        // the rupee part is 150000 and the paise 50, giving "Rupees One Lakh Fifty Thousand and
        // Fifty Paise Only".
        amount = Math.Round(Math.Abs(amount), 2);
        var rupees = (long)Math.Floor(amount);
        var paise = (int)Math.Round((amount - rupees) * 100);

        // WholeNumber returns no words for zero, so zero rupees are spelled out here. A zero paise
        // part is omitted entirely.
        var words = rupees == 0 ? "Zero" : WholeNumber(rupees);
        var result = $"Rupees {words}";
        if (paise > 0)
        {
            result += $" and {WholeNumber(paise)} Paise";
        }
        return result + " Only";
    }

    /// <summary>
    /// Take reads and reduces the shared number, so the calls must run from largest unit to
    /// smallest. Each quotient is spelled out recursively, so amounts of a hundred crore or more
    /// still work: 1234 crore reads "One Thousand Two Hundred Thirty Four Crore".
    /// </summary>
    private static string WholeNumber(long number)
    {
        var parts = new List<string>();
        void Take(long divisor, string unit)
        {
            if (number >= divisor)
            {
                parts.Add($"{WholeNumber(number / divisor)} {unit}");
                number %= divisor;
            }
        }
        Take(10_000_000, "Crore");
        Take(100_000, "Lakh");
        Take(1_000, "Thousand");
        Take(100, "Hundred");
        if (number > 0)
        {
            // A remainder below twenty is a single word. Otherwise the tens word comes first, plus
            // a units word when the last digit is non-zero, so 40 gives "Forty" and 47 gives
            // "Forty Seven".
            parts.Add(number < 20 ? Ones[number] : Tens[number / 10] + (number % 10 > 0 ? " " + Ones[number % 10] : ""));
        }
        return string.Join(" ", parts);
    }
}
