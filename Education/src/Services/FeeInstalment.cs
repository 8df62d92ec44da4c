using System;
using System.Collections.Generic;
using Education.Models;

namespace Education.Services;

/// <summary>
/// One fee instalment — a billing period in a year, for one class of students,
/// with its due date, amount and the fee structures it comes from.
/// </summary>
public sealed record FeeInstalment(
    int YearId,
    int ClassId,
    FeeFrequency Frequency,
    string Period,
    DateTime DueDate,
    decimal Amount,
    IReadOnlyList<int> StructureIds);

/// <summary>
/// An instalment together with the class it applies to, how many students the
/// class has and how many of them are still to be invoiced.
/// </summary>
public sealed record FeeDue(
    FeeInstalment Instalment,
    string ClassName,
    int Students,
    int ToInvoice);
