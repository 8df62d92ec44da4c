/*
 * Carries an accounting year's dates, status and optional posting-lock date.
 */
using System;

namespace Best.Api.Contracts;

public sealed record AccountingYearDto(
    string Name,
    DateTime StartDate,
    DateTime EndDate,
    string Status,
    DateTime? PostingLockedThrough);
