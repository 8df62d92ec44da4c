/*
 * Code-behind for a panel that lists one employee's ID card history and drives a single action
 * form for issuing, reporting lost, temporary cards, recording the main card, replacing and
 * deactivating. History is loaded when EmployeeId changes, and the active and pending-lost cards
 * are derived from it on each read rather than stored. ConfirmAsync sends the chosen action to the
 * Cards service, then shows a toast, closes the form, reloads the history and notifies the parent
 * through OnChanged.
 */
namespace Best.Components.Pages.HumanResourceModule;

using Best.Controls;
using DevExpress.Blazor;
using HumanResource.Models;
using HumanResource.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;

public partial class IdCardsPanel
{
    /// <summary>
    /// None means no form is open; ConfirmAsync returns immediately for it.
    /// </summary>
    private enum CardAction { None, Issue, Lost, Temporary, MainReceived, Replace, Deactivate }

    /// <summary>Reason for the deactivate/replace dropdowns - display text plus the typed value.</summary>
    private sealed record ReasonOption(IdCardDeactivationReason Value, string Text);

    /// <summary>
    /// Built once from every enum value; the display text is the enum member name.
    /// </summary>
    private static readonly IReadOnlyList<ReasonOption> ReasonOptions =
        Enum.GetValues<IdCardDeactivationReason>().Select(r => new ReasonOption(r, r.ToString())).ToList();

    private bool expanded;
    /// <summary>
    /// Employee id whose history is loaded; compared in OnParametersSetAsync so re-renders with the
    /// same id skip the reload.
    /// </summary>
    private int loadedFor;
    private List<IdCard> history = new();
    private string? userName;
    /// <summary>
    /// Set while a confirm call is running, so a second click during the await is ignored.
    /// </summary>
    private bool busy;

    // Action form state.
    private CardAction action;
    private string? number;
    private DateTime? date;
    private DateTime? expiry;
    private decimal fee;
    private string? note;
    private IdCardDeactivationReason reason = IdCardDeactivationReason.Damaged;

    [CascadingParameter] private Task<AuthenticationState>? AuthenticationStateTask { get; set; }
    [Parameter, EditorRequired] public int EmployeeId { get; set; }
    [Parameter] public bool InitiallyExpanded { get; set; }
    [Parameter] public EventCallback OnChanged { get; set; }

    protected override void OnInitialized() => expanded = InitiallyExpanded;

    protected override async Task OnParametersSetAsync()
    {
        // Parameters are set on every parent render, so this returns early unless the employee
        // changed.
        if (loadedFor == EmployeeId) return;
        loadedFor = EmployeeId;
        // Closes any form opened for the previous employee before the new history arrives.
        Close();
        if (AuthenticationStateTask != null)
        {
            var state = await AuthenticationStateTask;
            userName = state.User.Identity?.Name;
        }
        await ReloadAsync();
    }

    private async Task ReloadAsync() =>
        history = await Cards.HistoryAsync(EmployeeId);

    /// <summary>
    /// Local date with the time stripped; used as the default date whenever a form opens.
    /// </summary>
    private DateTime Today => Clock.GetLocalNow().Date;

    /// <summary>The card currently worn (active), or null if there is none. Derived, never stored.</summary>
    private IdCard? Current => history.FirstOrDefault(c => c.Status == IdCardStatus.Active);

    /// <summary>The permanent card that was reported lost but not yet replaced, or null. Derived from chain links.</summary>
    private IdCard? Pending
    {
        get
        {
            // Collects every id that some card names in ReplacesCardId, then picks the latest lost
            // permanent card not in that set, by issue date then id. Example: card 5 is permanent
            // and lost, and card 7 has ReplacesCardId 5, so card 5 is excluded and Pending is
            // null.
            var replaced = history.Where(c => c.ReplacesCardId != null)
                .Select(c => c.ReplacesCardId!.Value).ToHashSet();
            return history.Where(c => c.CardType == IdCardType.Permanent
                                      && c.Status == IdCardStatus.Lost
                                      && !replaced.Contains(c.Id))
                .OrderByDescending(c => c.IssueDate).ThenByDescending(c => c.Id)
                .FirstOrDefault();
        }
    }

    private string HeaderText => $"ID Cards ({history.Count})";

    private string ActionTitle => action switch
    {
        CardAction.Issue => "Issue an ID card",
        CardAction.Lost => "Report the main card lost",
        CardAction.Temporary => "Issue a temporary card (covers the lost main card)",
        CardAction.MainReceived => "Main card received - the temporary card is returned automatically",
        CardAction.Replace => "Replace the card with a new one",
        CardAction.Deactivate => "Deactivate the active card",
        _ => string.Empty,
    };

    /// <summary>
    /// The default arm covers Deactivate as well as None.
    /// </summary>
    private string ConfirmText => action switch
    {
        CardAction.Issue => "Issue card",
        CardAction.Lost => "Report lost",
        CardAction.Temporary => "Issue temporary card",
        CardAction.MainReceived => "Record main card",
        CardAction.Replace => "Replace card",
        _ => "Deactivate",
    };

    private string DateCaption => action switch
    {
        CardAction.Lost => "Date lost",
        CardAction.MainReceived => "Date received",
        CardAction.Deactivate => "Date",
        _ => "Issue date",
    };

    private void Open(CardAction next)
    {
        action = next;
        number = null;
        date = Today;
        expiry = null;
        fee = 0;
        note = null;
        // Replace starts with Damaged and every other action with Other; Close leaves reason as it
        // is, since Open always sets it.
        reason = next == CardAction.Replace ? IdCardDeactivationReason.Damaged : IdCardDeactivationReason.Other;
    }

    private void Close()
    {
        action = CardAction.None;
        number = null;
        date = null;
        expiry = null;
        fee = 0;
        note = null;
    }

    private async Task ConfirmAsync()
    {
        if (busy || action == CardAction.None) return;
        // A cleared date picker gives null here; the error toast is shown and the form stays open.
        if (date is not { } day)
        {
            Fail("Enter the date.");
            return;
        }

        busy = true;
        try
        {
            string message;
            switch (action)
            {
                case CardAction.Issue:
                    var issued = await Cards.IssueCardAsync(EmployeeId, number, day, NullIfZero(fee),
                        userName: userName);
                    message = $"Card {issued.CardNumber} issued.";
                    break;
                case CardAction.Lost:
                    var lost = await Cards.ReportLostAsync(EmployeeId, day, note, userName: userName);
                    message = $"Card {lost.CardNumber} reported lost. Issue a temporary card, or record the main card when it arrives.";
                    break;
                case CardAction.Temporary:
                    var temp = await Cards.IssueTemporaryAsync(EmployeeId, number, day, expiry,
                        userName: userName);
                    message = $"Temporary card {temp.CardNumber} issued.";
                    break;
                case CardAction.MainReceived:
                    var main = await Cards.MainCardReceivedAsync(EmployeeId, number, day,
                        NullIfZero(fee), userName: userName);
                    message = $"Main card {main.CardNumber} recorded; the temporary card is returned.";
                    break;
                case CardAction.Replace:
                    var replacement = await Cards.ReplaceCardAsync(EmployeeId, number, day, reason, note,
                        NullIfZero(fee), userName: userName);
                    message = $"Card {replacement.CardNumber} issued in place of the old one.";
                    break;
                default:
                    // Deactivate falls to the default arm; with no active card the thrown
                    // IdCardException is caught below and shown as an error toast.
                    var active = Current ?? throw new IdCardException("There is no active card.");
                    await Cards.DeactivateAsync(active.Id, reason, note, day, userName: userName);
                    message = $"Card {active.CardNumber} deactivated.";
                    break;
            }

            Toasts.ShowToast(new ToastOptions
            {
                Text = message,
                RenderStyle = ToastRenderStyle.Success,
                ShowCloseButton = true,
            });
            // Runs only after the service call succeeds, so OnChanged fires after this panel
            // already holds the new history.
            Close();
            await ReloadAsync();
            await OnChanged.InvokeAsync();
        }
        catch (IdCardException ex)
        {
            // Only IdCardException is turned into a toast; any other exception propagates, with
            // busy still reset by the finally block.
            Fail(ex.Message);
        }
        finally
        {
            busy = false;
        }
    }

    /// <summary>
    /// A fee left at zero is sent as no fee: 0 becomes null, 25 stays 25.
    /// </summary>
    private static decimal? NullIfZero(decimal value) => value == 0 ? null : value;

    private void Fail(string text) => Toasts.ShowToast(new ToastOptions
    {
        Text = text,
        RenderStyle = ToastRenderStyle.Danger,
        ShowCloseButton = true,
    });

    /// <summary>
    /// Inactive and Replaced share the muted tone; any status not listed gets Info.
    /// </summary>
    private static BadgeTone StatusTone(IdCardStatus status) => status switch
    {
        IdCardStatus.Active => BadgeTone.Ok,
        IdCardStatus.Inactive => BadgeTone.Muted,
        IdCardStatus.Lost => BadgeTone.Warn,
        IdCardStatus.Replaced => BadgeTone.Muted,
        _ => BadgeTone.Info,
    };

    /// <summary>What a card in the history is linked to (covers a lost card, or replaces another card).</summary>
    private static string ChainText(IdCard card)
    {
        // CoversCard is checked first, so a card with both links shows only the covers text.
        if (card.CoversCard is { } lost) return $"Covers lost card {lost.CardNumber}";
        if (card.ReplacesCard is { } older) return $"Replaces {older.Status.ToString().ToLowerInvariant()} card {older.CardNumber}";
        return string.Empty;
    }

    private static string ReasonText(IdCard card)
    {
        var parts = new List<string>();
        // Example: reason Damaged with note "cracked" gives "Damaged - cracked"; a whitespace-only
        // note is dropped, and with neither the result is empty.
        if (card.DeactivationReason is { } r) parts.Add(r.ToString());
        if (!string.IsNullOrWhiteSpace(card.ReasonNote)) parts.Add(card.ReasonNote);
        return string.Join(" - ", parts);
    }
}
