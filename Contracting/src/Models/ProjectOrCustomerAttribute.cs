/*
 * Validates by looking at the whole Receipt under validation rather than the decorated property's
 * own value, and fails it when neither ProjectId nor CustomerId is a positive number.
 */
using System.ComponentModel.DataAnnotations;

namespace Contracting.Models;

/// <summary>
/// Fails a <see cref="Receipt"/> that names neither a project nor a customer.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class ProjectOrCustomerAttribute : ValidationAttribute
{
    protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
    {
        // Null, zero and negative ids all count as missing, and an object that is not a Receipt
        // always passes.
        var missing = validationContext.ObjectInstance is Receipt receipt
            && receipt.ProjectId is not > 0
            && receipt.CustomerId is not > 0;

        return missing
            ? new ValidationResult("Pick the project, or the customer the money came from.",
                [validationContext.MemberName!])
            : ValidationResult.Success;
    }
}
