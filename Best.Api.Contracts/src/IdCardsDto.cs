using System.Collections.Generic;

namespace Best.Api.Contracts;

/// <summary>
/// Currently-issued card, a card reported lost (if any) and the card history.
/// </summary>
public sealed record IdCardsDto(
    string? ActiveCard,
    string? PendingLostCard,
    IReadOnlyList<IdCardDto> History);
