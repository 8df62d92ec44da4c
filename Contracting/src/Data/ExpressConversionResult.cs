/*
 * Holds an operation's outcome: success flag, error text, and resulting project and customer
 * details.
 */
namespace Contracting.Data;

public sealed record ExpressConversionResult(bool Success, string Error, int ProjectId = 0, string ProjectSerial = "",
    int CustomerId = 0, string CustomerSerial = "", bool CustomerCreated = false, int ReceiptsLinked = 0)
{
    /// <summary>
    /// Failures keep every other field at its default: zero, empty or false.
    /// </summary>
    public static ExpressConversionResult Fail(string error) => new(false, error);
}
