using System.ComponentModel.DataAnnotations;
using Best.Core.Validation;

namespace Contracting.Models;

/// <summary>
/// This project's own flavour of <see cref="Best.Core.Validation.OptionalEmailAttribute"/>, with a
/// parameterless constructor.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public sealed class OptionalEmailAttribute : Best.Core.Validation.OptionalEmailAttribute
{
    /// <summary>
    /// Parameterless so it can be applied bare, with no arguments at the use site.
    /// </summary>
    public OptionalEmailAttribute() { }
}
