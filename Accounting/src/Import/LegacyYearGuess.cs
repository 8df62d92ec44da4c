namespace Accounting.Import;

/// <summary>One guessed standard year, whether or not it will end up as a row.</summary>
public sealed record LegacyYearGuess(string Name, DateTime Start, DateTime End, bool FromRecord);
