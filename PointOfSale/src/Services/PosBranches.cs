using Contracting.Models;
using PointOfSale.Models;

namespace PointOfSale.Services;

/// <summary>
/// Who the GST return is filed under - and therefore what is interstate.
///
/// A godown in Coimbatore, a shop in Kochi: two sets of rows, but one GST return.
/// The invoice from Coimbatore is interstate even though sales raised there are
/// not - the buyer's state is not the seller's state.
///
/// </summary>
public static class PosBranches
{
    /// <summary>
    /// Null for a blank GSTIN - an old customer row - so the verdict falls back to the
    /// operator's own box choice instead of flipping on a blank string.
    /// </summary>
    public static string Clean(string gstin)
    {
        return string.IsNullOrWhiteSpace(gstin) ? null : gstin.Trim().ToUpperInvariant();
    }

    /// <summary>Null for anything the <see cref="GstinAttribute"/> check rejects - a breaker is not a state.</summary>
    public static string StateOfGstin(string gstin)
    {
        string me = Clean(gstin);
        // Only a GSTIN that passes the check gives a state, taken as its first two characters.
        return me != null && GstinAttribute.IsGstin(me) ? me[..2] : null;
    }

    public static GstHome Home(string gstin, string stateCode)
    {
        // An explicit state code wins over the one read from the GSTIN; the GSTIN is used only
        // when the code is blank.
        return new GstHome(Clean(gstin), string.IsNullOrWhiteSpace(stateCode) ? StateOfGstin(gstin) : stateCode.Trim());
    }

    /// <summary>
    /// The house a document is filed under: its godown's. A common yard serves no state
    /// of its own, so there the company's own home - and a godown whose branch has
    /// neither GSTIN nor state yet, likewise.
    /// </summary>
    public static GstHome HomeOf(StockLocation location, IEnumerable<PosBranch> branches, GstHome company)
    {
        if (location == null || location.IsCommonYard || location.BranchId == null) return company;

        PosBranch branch = branches.FirstOrDefault(b => b.Id == location.BranchId.Value);
        if (branch == null || (string.IsNullOrWhiteSpace(branch.Gstin) && string.IsNullOrWhiteSpace(branch.StateCode))) return company;

        GstHome home = Home(branch.Gstin, branch.StateCode);
        // A branch with a state but no GSTIN borrows the company's, so a transfer between it and
        // head office counts as the same registration and is not taxed.
        return home.Gstin == null ? home with { Gstin = company.Gstin } : home;
    }

    public static bool IsInterState(GstHome seller, string buyerGstin, bool customerOutsideState)
    {
        string state = StateOfGstin(buyerGstin);
        // Compares states only when both the buyer's GSTIN and the seller's state are known;
        // otherwise the caller's outside-state flag decides.
        return state != null && !string.IsNullOrEmpty(seller.StateCode) ? state != seller.StateCode : customerOutsideState;
    }

    /// <summary>
    /// The number series a document draws from. Each branch has its own, so concurrent
    /// billing at two godowns never takes the same number. A branch with no code keeps
    /// the bare series.
    /// </summary>
    public static (string Key, string Prefix) Series(PosBranch branch, string key, string prefix)
    {
        // Example: key "INV", prefix "S", code "cbe" gives ("INV:CBE", "CBE/S"), so each branch
        // counts on its own key.
        return branch != null && !string.IsNullOrWhiteSpace(branch.Code) ? (key + ":" + branch.Code.ToUpperInvariant(), branch.Code.ToUpperInvariant() + "/" + prefix) : (key, prefix);
    }

    public static PosBranch BranchOf(StockLocation location, IEnumerable<PosBranch> branches)
    {
        return location is not null && !location.IsCommonYard && location.BranchId is int id ? branches.FirstOrDefault(b => b.Id == id) : null;
    }

    /// <summary>
    /// Whether a head-office transfer is a taxable supply, and whether it is inter-state.
    ///
    /// A movement inside one registration is no supply and carries no tax. A movement
    /// between two GSTINs is taxed, by the states *they sit in* - Coimbatore to Kochi is
    /// interstate, Coimbatore to Tirupur intra - read from the registration, not from the
    /// address of the day. Where either side has no state, it counts as intra-state.
    /// </summary>
    public static (bool Taxable, bool InterState) TransferTax(GstHome from, GstHome to)
    {
        // Two blank GSTINs clean to null and compare equal, so they count as one registration and
        // the transfer is not taxed.
        if (from.SameRegistrationAs(to)) return (false, false);

        string f = from.StateCode, t = to.StateCode;
        return (true, f != null && f.Length > 0 && t != null && t.Length > 0 && f != t);
    }

    /// <summary>
    /// Applies the verdict above. GST does not re-derive it from the delivery state afterwards,
    /// so a transfer that looks intra because of its address but is in fact cross-registration
    /// must be stamped inter-state here - hence the verdict is taken, not recomputed.
    /// </summary>
    public static void ApplyTransferTax(StockTransfer transfer, bool taxable, bool interState, IEnumerable<Product> products)
    {
        transfer.Taxable = taxable;
        // An untaxed transfer is never stamped inter-state, whatever the caller passed.
        transfer.InterState = taxable && interState;
        transfer.TaxInclusive = false;

        foreach (StockTransferLine line in transfer.Lines)
        {
            // A product not in the list keeps the line's current rate; untaxed lines go to zero.
            line.GstPercent = taxable ? products.FirstOrDefault(p => p.Id == line.ProductId)?.GstPercent ?? line.GstPercent : 0m;
        }

        // Totals are recalculated only after every line rate is set, so they match the verdict
        // above.
        PosTotals.Recalculate(transfer, false);
    }
}

/// <summary>
/// Where the return's own head office lives, by GSTIN and state. Branches read their
/// threshold taxability from their godown; the company has no godown, only this.
/// </summary>
public sealed record GstHome(string Gstin, string StateCode)
{
    /// <summary>
    /// Case and surrounding spaces are ignored, and two missing GSTINs compare as the same
    /// registration.
    /// </summary>
    public bool SameRegistrationAs(GstHome other) => string.Equals(PosBranches.Clean(Gstin), PosBranches.Clean(other.Gstin), StringComparison.OrdinalIgnoreCase);
}
