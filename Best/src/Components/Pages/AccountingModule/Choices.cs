using System.Collections.ObjectModel;
using Accounting.Models;

namespace Best.Components.Pages.AccountingModule;

/// <summary>One choice in a grid and form dropdown - the value it carries and the text the operator reads.</summary>
public sealed record Choice<T>(T Value, string Text);

/// <summary>
/// Shared dropdown choices, built once over the enums so no page carries its own copy of a
/// label the operator reads.
/// </summary>
public static class Choices
{
    /// <summary>The account types, each labelled as the operator names it.</summary>
    public static IReadOnlyList<Choice<AccountType>> AccountTypes { get; } =
        Enum.GetValues<AccountType>()
            .Select(t => new Choice<AccountType>(t, Accounting.Models.AccountTypes.Label(t)))
            .ToList();

    /// <summary>Cash and bank kinds, with the plain no flag.</summary>
    public static IReadOnlyList<Choice<CashBankKind>> CashBank { get; } = new ReadOnlyCollection<Choice<CashBankKind>>(
    [
        new(CashBankKind.None, "None"),
        new(CashBankKind.Cash, "Cash"),
        new(CashBankKind.Bank, "Bank")
    ]);

    /// <summary>A cash or bank kind's operator-facing name.</summary>
    public static string Label(CashBankKind kind) => kind switch
    {
        CashBankKind.None => "",
        _ => kind.ToString()
    };
}
