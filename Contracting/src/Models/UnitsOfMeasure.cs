namespace Contracting.Models;

/// <summary>
/// Common units of measure for project stages.
/// </summary>
public static class UnitsOfMeasure
{
    /// <summary>
    /// The units offered when laying out a project's stages.
    /// </summary>
    public static readonly string[] Suggested =
    [
        "sq. ft.",
        "sq. mt.",
        "r. ft.",
        "r. mt.",
        "cu. ft.",
        "cu. mt.",
        "nos",
        "kg",
        "ton",
        "ltr",
        "bag",
        "day",
        "lump sum"
    ];
}
