namespace Best.Api.Contracts;

// One figure on a project report — label + preformatted value; Negative flags a
// negative figure.
public sealed record ReportFigure(
    string Label,
    string Value,
    bool Negative = false);
