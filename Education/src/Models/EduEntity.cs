using System.ComponentModel.DataAnnotations;
using Best.Core.Entry;

namespace Education.Models;

/// <summary>The base for education-campus records - a serial number plus who created and last changed it.</summary>
public abstract class EduEntity : SerialEntity
{
    /// <summary>The operator who created the record.</summary>
    [StringLength(256)]
    public string? CreatedBy { get; set; }

    /// <summary>The operator who last changed the record.</summary>
    [StringLength(256)]
    public string? UpdatedBy { get; set; }
}
