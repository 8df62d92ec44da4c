using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace HumanResource.Models;

/// <summary>
/// An operational unit with its cost-centre code.
/// </summary>
/// <remarks>
/// Retiring one removes it from the picking list but keeps the row, so the people, positions and payrolls
/// already built on it still read.
/// </remarks>
public class Department : HrEntity
{
    /// <summary>The cost-centre this unit's payroll rolls up to — optional.</summary>
    [StringLength(20)]
    public string? CostCentreCode { get; set; }

    /// <summary>Code - Name, for lists and pickers.</summary>
    [NotMapped]
    public string Display => Code + " - " + Name;

    /// <summary>
    /// Code feeds Display as "Code - Name".
    /// </summary>
    [Required(ErrorMessage = "The Code is required."), StringLength(20)]
    public string Code { get; set; } = string.Empty;

    [Required(ErrorMessage = "The Name is required."), StringLength(100)]
    public string Name { get; set; } = string.Empty;

    /// <summary>False once retired — off the picking list, but kept so what referenced it still reads.</summary>
    public bool IsActive { get; set; } = true;

    /// <summary>The staff in this unit.</summary>
    public List<Employee> Employees { get; set; } = new();
}
