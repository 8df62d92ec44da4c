using System;
using Contracting.Models;

namespace Contracting.Data;

/// <summary>
/// One stage's worth of form row 
/// values, ready to be written back.
/// </summary>
public sealed record StageUpdate(int StageId,
    StageStatus Status,
    decimal Percent,
    DateTime? ActualStart,
    DateTime? ActualEnd,
    string? Remarks);
