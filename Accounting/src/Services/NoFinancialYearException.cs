namespace Accounting.Services;

/// <summary>Thrown when a context is asked for the current financial year and there is none.</summary>
public sealed class NoFinancialYearException : InvalidOperationException
{
    /// <summary>
    /// The message tells the user where a year is created.
    /// </summary>
    public NoFinancialYearException()
        : base("No financial year is set up yet - an administrator creates one in Administration > Financial Years.") { }
}
