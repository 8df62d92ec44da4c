namespace Best.Api.Contracts;

/// <summary>
/// The selectable values the apps show in their pickers, whose wire form is the English
/// name.
/// </summary>
public static class ApiChoices
{
    /// <summary>
    /// These arrays are readonly fields but their elements stay writable; the stored strings are
    /// the wire values, so renaming one changes what clients send and receive.
    /// </summary>
    public static readonly string[] ProjectCategories = ["Construction", "Interior", "Exterior"];

    /// <summary>
    /// Status names are single words with no spaces, such as "OnHold".
    /// </summary>
    public static readonly string[] ProjectStatuses = ["Active", "OnHold", "Completed", "Cancelled"];

    public static readonly string[] DurationUnits = ["Days", "Months", "Years"];

    public static readonly string[] ProposalStatuses = ["Draft", "Sent", "Confirmed"];

    public static readonly string[] PaymentMethods = ["Cash", "Bank", "Upi", "Cheque"];

    public static readonly string[] ExpenseCategories = ["Labor", "Transport", "LoadingUnloading", "Material", "Other"];
}
