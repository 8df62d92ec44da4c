/*
 * Immutable voucher records for reports, where each voucher holds its lines, and each line refers
 * to a head by id with debit and credit amounts.
 */
using Accounting.Models;

namespace Accounting.Reports;

public sealed record LineData(int LineNo, int HeadId, decimal Debit, decimal Credit, string Narration);

public sealed record VoucherData(
    int Id,
    string SerialNumber,
    DateTime Date,
    VoucherType Type,
    string Narration,
    string Reference,
    VoucherStatus Status,
    IReadOnlyList<LineData> Lines);
