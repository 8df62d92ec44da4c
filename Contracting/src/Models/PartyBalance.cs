namespace Contracting.Models;

/// <summary>One party's balance in a principal report (a client we owe, or a subcontractor/supplier owed).</summary>
public sealed record PartyBalance(string Name, decimal Amount, int Count);
