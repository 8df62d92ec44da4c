using Best.Core.Entry;
using Best.PointOfSaleAccounting;
using Best.PointOfSaleStaff;
using Microsoft.AspNetCore.Components;
using PointOfSale;
using PointOfSale.Data;
using PointOfSale.Models;

namespace Best.Components.Pages.PointOfSaleModule;

/// <summary>
/// Shared plumbing for the POS screens: a switch check, the signed-in name stamped on every saved row, the business
/// date, and a like-pattern that treats a literal percent, underscore, or bracket as itself rather than a wildcard.
/// It also posts a saved document to the books.
/// </summary>
/// <typeparam name="TEntity">One entry row of the POS master-detail shape.</typeparam>
public abstract class PosEntryPage<TEntity> : EntryPage<TEntity, PointOfSaleDbContext>
    where TEntity : class, ISerialNumbered, new()
{
    [Inject] protected IServiceProvider Services { get; set; } = null!;

    /// <summary>True when the POS service is off for this deployment, in which case the screen explains rather than renders.</summary>
    protected bool Disabled { get; private set; }

    /// <summary>The signed-in user; stamped on saved rows.</summary>
    protected string? SignedInUser { get; private set; }

    /// <summary>Today's local date.</summary>
    protected DateTime Today => (Services.GetService<TimeProvider>() ?? TimeProvider.System).GetLocalNow().Date;

    protected override async Task OnInitializedAsync()
    {
        var feature = Services.GetService<PointOfSaleFeature>();
        if (feature is null || !feature.Enabled)
        {
            // Clearing IsLoading stops the screen from waiting forever. Returning before the base
            // initializer means no entry data is loaded while the module is off.
            Disabled = true;
            IsLoading = false;
            return;
        }

        // Without a cascaded authentication state SignedInUser stays null, and saved rows are
        // stamped with null.
        if (AuthenticationStateTask is not null)
        {
            var authState = await AuthenticationStateTask;
            SignedInUser = authState.User.Identity?.Name;
        }

        // The base initializer runs last, so the user name is already known before any loading it
        // triggers.
        await base.OnInitializedAsync();
    }

    protected override void PrepareForSave(TEntity entity)
    {
        // Rows that are not PosEntity are saved without any stamping.
        if (entity is not PosEntity posEntity)
            return;

        // An Id of 0 marks a row not yet saved. CreatedBy is set only if it is still empty, so a
        // value already present survives. UpdatedBy is overwritten on every later save.
        if (posEntity.Id == 0)
            posEntity.CreatedBy ??= SignedInUser;
        else
            posEntity.UpdatedBy = SignedInUser;
    }

    /// <summary>True when the staff directory is wired, which is what makes the card's Staff fields useful.</summary>
    protected bool HasStaff => Services.GetService<PosStaffDirectory>() is not null;

    /// <summary>
    /// Posts the saved document to the books, and stays silent when nothing is wired (a deployment without
    /// Accounting). A document that fails to post still saves on this side, and a warning says so.
    /// </summary>
    protected async Task PostToBooksAsync(string documentKind, int id)
    {
        var service = Services.GetService<PosAccountingService>();
        if (service is null)
            return;

        try
        {
            // Posting happens after the local save has already gone through, so a failure here
            // never undoes the saved document.
            var result = await service.SyncAsync(documentKind, id, SignedInUser, false, CancellationToken.None);
            if (!result.Ok)
                ShowWarning($"Saved, but not posted to Accounting: {result.Problems[0]} It waits under POS Settings.");
        }
        catch (Exception exception)
        {
            // GetBaseException gives the innermost exception's message, which is usually more
            // specific than that of a wrapping exception.
            ShowWarning($"Saved, but not posted to Accounting: {exception.GetBaseException().Message} It waits under POS Settings.");
        }
    }

    /// <summary>
    /// The bracket must be escaped first; otherwise the brackets added for % and _ would be escaped
    /// again. Example: "50%_off" becomes "%50[%][_]off%", which matches the text anywhere in the
    /// column.
    /// </summary>
    protected static string LikePattern(string text)
        => "%" + text.Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]") + "%";
}
