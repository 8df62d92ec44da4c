/*
 * Serves an employee's identity documents and ID cards over HTTP, under a route group that
 * supplies the employee id. The document list asks HrAccess once whether the caller may see full
 * numbers, then masks each number with DocumentRules before it goes into the response. Adds and
 * edits go through EmployeeDocumentService, and its domain exceptions come back as validation
 * problems through Refused. The edit and file-download handlers read the stored row through a
 * short-lived, read-only context. The ID card handlers build one history view that links cards to
 * each other by number, and send each action to IdCardService according to the route segment.
 */
using System.Security.Claims;
using Best.Api.Contracts;
using Best.Modules;
using HumanResource.Data;
using HumanResource.Models;
using HumanResource.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;

namespace Best.Api;

/// <summary>
/// The employee's identity documents and the ID cards, under the employee.
///
/// A document's number is <em>masked</em> for anyone who may not see it, and
/// the mask is applied in the response — the number does not reach the page
/// for a viewer who may not read it.
/// </summary>
public static class EmployeePanelsEndpoints
{
    /// <summary>
    /// Gives every refusal the same shape: a 400 validation problem with one message under one
    /// field key. The key is "employee" unless the caller names another.
    /// </summary>
    static IResult Refused(string message, string field = "employee") =>
        Results.ValidationProblem(new Dictionary<string, string[]> { [field] = [message] });

    public static void Map(RouteGroupBuilder employees)
    {
        /// <summary>Aadhaar, PAN, passport, driving licence.</summary>
        employees.MapGet("/{id:int}/documents", async (int id, ClaimsPrincipal user, EmployeeDocumentService documents,
            HrAccess access) =>
        {
            // Worked out once per request and also returned as CanSeeNumbers, so the page can tell
            // whether the numbers it shows are masked.
            var full = await access.CanSeeFullNumbersAsync(user);
            // Read once so that every row's expiry state is judged against the same date, even if
            // the request runs past midnight.
            var today = DateTime.Today;
            var rows = await documents.ListAsync(id);

            // The image flag compares the content type without regard to case, so "IMAGE/png"
            // counts as an image. A null content type gives false.
            return Results.Ok(new EmployeeDocumentsDto(
                CanSeeNumbers: full,
                Documents: rows.Select(d => new EmployeeDocumentDto(
                    d.Id, d.DocumentType.ToString(), d.TypeLabel,
                    DocumentRules.DisplayNumber(d.DocumentType, d.DocumentNumber, full),
                    d.IssueDate, d.ValidUntil, d.Remarks,
                    d.HasFile, d.FileName,
                    d.ContentType?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) == true,
                    d.IsSuperseded,
                    DocumentRules.ExpiryOf(d.ValidUntil, today).ToString(),
                    d.CreatedUtc, d.CreatedBy)).ToList()));
        })
        .WithName("EmployeeDocuments")
        .WithSummary("An employee's documents (Aadhaar / PAN masked unless the role may see them)");

        employees.MapPost("/{id:int}/documents", async (int id, [FromForm] string type, [FromForm] string number,
            [FromForm] DateTime? issueDate, [FromForm] DateTime? validUntil, [FromForm] string? remarks,
            IFormFile? file, ClaimsPrincipal user, EmployeeDocumentService documents) =>
        {
            // The kind is matched without regard to case, so "pan" and "Pan" both parse. Text that
            // matches no kind is refused under the "type" field before the service is called.
            if (!Enum.TryParse<EmployeeDocumentType>(type, true, out var parsed))
                return Refused($"'{type}' is not a kind of document.", "type");

            try
            {
                // With no file the stream is null and the file name is null. The stream is
                // disposed as soon as the handler leaves, so AddAsync must finish reading it
                // before it returns.
                await using var content = file?.OpenReadStream();
                var saved = await documents.AddAsync(id,
                    new NewEmployeeDocument(parsed, number, issueDate, validUntil, remarks, content, file?.FileName),
                    user.Identity?.Name);

                return Results.Ok(new { id = saved.Id });
            }
            catch (Exception ex) when (ex is EmployeeDocumentException or DocumentUploadException)
            {
                return Refused(ex.Message, "document");
            }
        }).DisableAntiforgery()
        .WithName("AddEmployeeDocument")
        .WithSummary("Add a document (a single-valued kind replaces the current one)");

        /// <summary>
        /// A masked number arrives back as what the page was shown — the
        /// service must not overwrite the real one with it.
        /// </summary>
        employees.MapPut("/documents/{documentId:int}", async (int documentId, EmployeeDocumentUpdate request,
            ClaimsPrincipal user, EmployeeDocumentService documents, HrAccess access,
            IDbContextFactory<HumanResourceDbContext> dbFactory) =>
        {
            try
            {
                // Starts as whatever the client sent, which for a masked kind may be only the mask
                // the page displayed.
                var number = request.Number;
                await using (var context = await dbFactory.CreateDbContextAsync())
                {
                    var current = await context.EmployeeDocuments.AsNoTracking()
                        .FirstOrDefaultAsync(d => d.Id == documentId);

                    // When the stored kind is masked and the caller may not see full numbers, the
                    // incoming value can only be the mask. The stored number is kept instead. If
                    // no row has this id, the submitted number is passed on unchanged and the
                    // service decides what to do with it.
                    if (current is not null
                        && EmployeeDocumentTypes.IsMasked(current.DocumentType)
                        && !await access.CanSeeFullNumbersAsync(user))
                    {
                        number = current.DocumentNumber;
                    }
                }

                // The lookup context has been disposed by this point, so the update runs wholly
                // inside the service.
                await documents.UpdateDetailsAsync(documentId, number, request.IssueDate, request.ValidUntil,
                    request.Remarks, user.Identity?.Name);

                return Results.Ok(new { id = documentId });
            }
            catch (EmployeeDocumentException ex)
            {
                return Refused(ex.Message, "document");
            }
        })
        .WithName("UpdateEmployeeDocument")
        .WithSummary("Change a document's number, dates or remarks");

        employees.MapGet("/documents/{documentId:int}/file", async (int documentId,
            IDbContextFactory<HumanResourceDbContext> dbFactory, EmployeeDocumentStore store) =>
        {
            await using var context = await dbFactory.CreateDbContextAsync();
            var document = await context.EmployeeDocuments.AsNoTracking()
                .FirstOrDefaultAsync(d => d.Id == documentId);

            // One check covers both a missing row and a row with no file attached; both answer
            // 404.
            if (document is not { HasFile: true })
                return Results.NotFound();

            // Open may return null when the stored file can't be found, which also answers 404.
            // Without a stored content type the file goes out as a generic binary, and without a
            // file name it is called document-{id}.
            var stream = store.Open(document.StoredFileName!);
            return stream is null
                ? Results.NotFound()
                : Results.File(stream, document.ContentType ?? "application/octet-stream",
                    document.FileName ?? $"document-{documentId}");
        })
        .WithName("EmployeeDocumentFile")
        .WithSummary("A document's scanned copy");

        /// <summary>The active card, a lost one waiting to be replaced, and the history.</summary>
        employees.MapGet("/{id:int}/id-cards", async (int id, IdCardService cards) =>
        {
            // The whole history is loaded once. Every other part of the response is built from it,
            // except the pending lost card.
            var history = await cards.HistoryAsync(id);
            // Maps card id to card number so that Covers and Replaces links become numbers without
            // more queries. A linked id that is not in this history shows as null.
            var numbers = history.ToDictionary(c => c.Id, c => c.CardNumber);
            var today = DateTime.Today;
            var lostCard = await cards.PendingLostCardAsync(id);

            // The first active card in the history is reported as the active one. If no card is
            // active, the field is null.
            return Results.Ok(new IdCardsDto(
                ActiveCard: history.FirstOrDefault(c => c.IsActive)?.CardNumber,
                PendingLostCard: lostCard?.CardNumber,
                History: history.Select(c => new IdCardDto(
                    c.Id, c.CardNumber, c.CardType.ToString(), c.IssueDate, c.Status.ToString(),
                    c.DeactivationReason?.ToString(), c.ReasonNote, c.DeactivatedDate,
                    c.CoversCardId is { } a && numbers.TryGetValue(a, out var covers) ? covers : null,
                    c.ReplacesCardId is { } b && numbers.TryGetValue(b, out var replaces) ? replaces : null,
                    c.TemporaryExpiryDate, c.ReplacementFee, c.IsOverdue(today))).ToList()));
        })
        .WithName("EmployeeIdCards")
        .WithSummary("An employee's ID cards: the active one, a lost one waiting, and the history");

        /// <summary>
        /// Issue, report lost, temporary card, main card received, replace or
        /// deactivate — one action per call.
        /// </summary>
        employees.MapPost("/{id:int}/id-cards/{action}", async (int id, string action, IdCardActionRequest request,
            ClaimsPrincipal user, IdCardService cards) =>
        {
            var by = user.Identity?.Name;
            // A missing date means today, and any time of day is dropped.
            var date = (request.Date ?? DateTime.Today).Date;
            // A reason that is missing or unknown becomes Other instead of being refused, so it
            // never stops an action.
            var reason = Enum.TryParse<IdCardDeactivationReason>(request.Reason, true, out var parsed)
                ? parsed
                : IdCardDeactivationReason.Other;

            try
            {
                // Action names must match exactly, including case. "deactivate" works only when a
                // CardId is given; without one it falls to the default, which throws. For example,
                // posting to id-cards/deactivate with no CardId returns a 400 under "card" with
                // that message.
                var card = action switch
                {
                    "issue" => await cards.IssueCardAsync(id, request.Number, date, request.Fee, by),
                    "report-lost" => await cards.ReportLostAsync(id, date, request.Note, by),
                    "temporary" => await cards.IssueTemporaryAsync(id, request.Number, date, request.ReturnBy, by),
                    "main-received" => await cards.MainCardReceivedAsync(id, request.Number, date, request.Fee, by),
                    "replace" => await cards.ReplaceCardAsync(id, request.Number, date, reason, request.Note, request.Fee, by),
                    "deactivate" when request.CardId is { } cardId
                        => await cards.DeactivateAsync(cardId, reason, request.Note, date, by),
                    _ => throw new IdCardException("That is not something a card can do here.")
                };

                // Returns the card the action produced or changed, with its status as text, so the
                // page can update without reloading the history.
                return Results.Ok(new { id = card.Id, card.CardNumber, status = card.Status.ToString() });
            }
            catch (IdCardException ex)
            {
                // Refusals from the service and from an unknown action reach the client the same
                // way, under the "card" field.
                return Refused(ex.Message, "card");
            }
        })
        .WithName("IdCardAction")
        .WithSummary("Issue, report lost, temporary card, main card received, replace or deactivate");
    }
}
