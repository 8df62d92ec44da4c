/*
 * Three immutable records: help page content with suggestions, a question, and a text answer.
 */
namespace Best.Api.Contracts;

public sealed record HelpInfoDto(string Title, string Note, string Greeting, IReadOnlyList<string> Suggestions);
public sealed record HelpQuestionRequest(string Question);
public sealed record HelpAnswerDto(string Answer);
