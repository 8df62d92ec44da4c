using System.Linq;
using Contracting.Models;

namespace Contracting.Data;

/// <summary>
/// The contract value and 
/// where it came from.
/// </summary>
public sealed record ProjectBudget(decimal Value, string Basis);
