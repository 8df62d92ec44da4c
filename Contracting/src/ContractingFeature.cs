namespace Contracting;

/// <summary>
/// The Contracting switch, decided once at start-up: registered in every build, so code can ask
/// whether Contracting is on.
/// </summary>
public sealed record ContractingFeature(bool Enabled);
