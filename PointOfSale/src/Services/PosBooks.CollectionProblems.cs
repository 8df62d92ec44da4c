using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using PointOfSale.Data;
using PointOfSale.Models;

namespace PointOfSale.Services
{
    public static partial class PosBooks
    {
        /// <summary>
        /// Validates a <see cref="PosCollection"/> before it is saved.  When Against bill is
        /// filled in, the bill is resolved for validation: the bill's id, serial number, its
        /// party and who pays it, and the figures by which what is collected later still
        /// charges the bill.  The bill is read as this one projection, so the read never
        /// materialises a whole sale bill document just to have read that handful of
        /// fields.  Read with <c>AsNoTracking</c> so the validation never pulls a copy
        /// into the caller's context - which is later saved, or discarded, around this
        /// very validation.
        /// </summary>
        public static async Task<List<string>> CollectionProblemsAsync(
            PointOfSaleDbContext context,
            PosCollection collection,
            CancellationToken cancellationToken = default)
        {
            List<string> errors = [];
            // Salary and Credit are not money received at the counter, so they are refused
            // whether or not a bill is named.
            if (collection.PaymentMode is PaymentMode.Salary
                or PaymentMode.Credit)
            {
                errors.Add("Pick how the money was received - cash, card, UPI, cheque, demand draft or bank transfer.");
            }

            // Without a bill there is nothing more to check; only the payment mode error, if any,
            // goes back.
            if (collection.SaleBillId is not { } billId)
            {
                return errors;
            }

            var bill = await context.SaleBills
                .AsNoTracking()
                .Where(b => b.Id == billId)
                .Select(b => new
                {
                    b.Id, b.SerialNumber, b.CustomerId, b.PaymentMode, b.TotalAmount,
                    b.AmountReceived, b.RecoveredFromSalary
                })
                .FirstOrDefaultAsync(cancellationToken);
            if (bill is null)
            {
                errors.Add("That bill does not exist any more - pick another, or leave Against bill empty.");
                // Returning early keeps the checks below from running against a bill that was not
                // found.
                return errors;
            }

            // A bill paid by salary is refused even when the customer matches, so money taken at
            // the counter is never set against it.
            if (bill.CustomerId != collection.CustomerId || bill.PaymentMode == PaymentMode.Salary)
            {
                errors.Add($"Bill {bill.SerialNumber} is not this customer's bill - pick one of the customer's bills, or leave Against bill empty.");
                // Returning here skips the open-amount check, so only one message about the bill
                // is given.
                return errors;
            }

            // What the bill still carries: its total less everything already collected
            // against it - other collections and salary recoveries alike.
            Dictionary<int, decimal> collectedBefore = await CollectedByBillAsync(
                context, collection.CustomerId, collection.Id != 0 ? collection.Id : null,
                cancellationToken);
            // Worked example: a bill of 1,000.00 with 200.00 received at sale, 100.00 recovered
            // from salary and 300.00 in earlier collections leaves 400.00 open. The open amount
            // can come out zero or negative, which the message below reports as paid in full.
            decimal openAmount = bill.TotalAmount - bill.AmountReceived - bill.RecoveredFromSalary
                - collectedBefore.GetValueOrDefault(bill.Id);
            if (collection.Amount > openAmount)
            {
                errors.Add(openAmount <= 0m
                    ? $"Bill {bill.SerialNumber} is already paid in full - leave Against bill empty to take the money off the customer's other bills."
                    : $"Bill {bill.SerialNumber} has only {openAmount:N2} left to pay - the amount cannot be more than that.");
            }

            return errors;
        }
    }
}
