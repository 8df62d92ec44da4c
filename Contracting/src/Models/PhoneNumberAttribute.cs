using System.ComponentModel.DataAnnotations;
using Best.Core.Validation;

namespace Contracting.Models;

/// <summary>
/// This project's own flavour of <see cref="Best.Core.Validation.PhoneNumberAttribute"/>, with a
/// parameterless constructor.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public sealed class PhoneNumberAttribute : Best.Core.Validation.PhoneNumberAttribute
{
    /// <summary>
    /// Parameterless so it can be applied bare, as on the proposal's prospect phone.
    /// </summary>
    public PhoneNumberAttribute() { }
}
