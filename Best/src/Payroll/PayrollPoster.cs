using HumanResource.Models;

namespace Best.Payroll;

/// <summary>Raised with a message the screen can show the poster verbatim.</summary>
public sealed class PayrollPostingException(string message) : Exception(message);

/// <summary>What a post created or found.</summary>
public sealed record PayrollPostResult(
   IReadOnlyList<PayrollPosting> Posted,
   IReadOnlyList<string> CreatedAccounts,
   IReadOnlyList<string> AlreadyPosted);
