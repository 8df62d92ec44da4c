using Best.Core;

namespace Education.Services {
    /// <summary>
    /// Category counts of a promotion run.
    /// </summary>
    public sealed record PromotionResult(
        int Promoted, int Detained, int PassedOut);
}
