/*
 * Holds a single flag recording whether accounting is switched on.
 */
namespace Accounting;

public sealed record AccountingFeature(bool Enabled);
