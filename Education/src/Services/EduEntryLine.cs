using Education.Models;

namespace Education.Services;

/// One ledger entry beside the school's other money: the head it journals to and the words that say
/// where the amount came from.
public sealed record EduEntryLine(string HeadCode, decimal Debit, decimal Credit, string Text);
