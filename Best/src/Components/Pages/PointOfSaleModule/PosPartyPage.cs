using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using PointOfSale.Data;
using PointOfSale.Models;

namespace Best.Components.Pages.PointOfSaleModule;

/// <summary>
/// Shared CRUD plumbing for the POS party masters (Customer / Supplier).
/// Party master data is global (not scoped to the operator's current
/// firm), so Query/Clone work against the POS database directly.
/// </summary>
public abstract class PosPartyPage<TParty> : PosEntryPage<TParty>
    where TParty : PosParty, new()
{
    protected abstract DbSet<TParty> Set(PointOfSaleDbContext context);

    protected override string DisplayName(TParty entity) => entity.Name;

    /// <summary>
    /// Normalises fields (trim, GSTIN upper-case) before saving.
    /// </summary>
    protected override Task<bool> ValidateBeforeSaveAsync()
    {
        Trim((PosParty)Entity);
        return Task.FromResult(true);
    }

    /// <summary>Trims text fields and normalises GSTIN to upper-case before save.</summary>
    public static void Trim(PosParty party)
    {
        // Name is never left null; a missing name becomes an empty string.
        party.Name = party.Name?.Trim() ?? string.Empty;
        // Blank input is stored as null rather than "", so searches and duplicate checks see one
        // empty value. For example, " 27abcde1234f1z5 " is stored as "27ABCDE1234F1Z5".
        party.Gstin = string.IsNullOrWhiteSpace(party.Gstin) ? null : party.Gstin.Trim().ToUpperInvariant();
        party.Phone = string.IsNullOrWhiteSpace(party.Phone) ? null : party.Phone.Trim();
        party.Email = string.IsNullOrWhiteSpace(party.Email) ? null : party.Email.Trim();
    }

    protected override IQueryable<TParty> ApplySearch(IQueryable<TParty> query, string text)
    {
        // One pattern is tried against every searched field, so a row matches when any of the five
        // fields contains the text.
        var pattern = LikePattern(text);
        return query.Where(p =>
            EF.Functions.Like(p.SerialNumber, pattern) ||
            EF.Functions.Like(p.Name, pattern) ||
            EF.Functions.Like(p.Phone, pattern) ||
            EF.Functions.Like(p.City, pattern) ||
            EF.Functions.Like(p.Gstin, pattern));
    }

    /// <summary>
    /// Id breaks ties between parties created at the same instant, which keeps paging order stable.
    /// </summary>
    protected override IQueryable<TParty> Query(PointOfSaleDbContext context) => Set(context)
        .OrderByDescending(p => p.CreatedUtc)
        .ThenByDescending(p => p.Id);

    /// <summary>
    /// The Id and audit stamps are copied along with the editable fields, so the copy still points
    /// at the same stored row.
    /// </summary>
    protected override TParty Clone(TParty s) => new()
    {
        Id = s.Id, SerialNumber = s.SerialNumber,
        CreatedUtc = s.CreatedUtc, CreatedBy = s.CreatedBy, UpdatedUtc = s.UpdatedUtc, UpdatedBy = s.UpdatedBy,
        Name = s.Name, Phone = s.Phone, Email = s.Email, Address = s.Address,
        City = s.City, Gstin = s.Gstin, InterState = s.InterState, IsActive = s.IsActive
    };

    /// <summary>
    /// Only user-editable fields take part, so a save that only touches the audit stamps or the
    /// serial number does not count as an unsaved change. A null field joins as an empty segment,
    /// so null and "" give the same fingerprint.
    /// </summary>
    protected override string Fingerprint(TParty e) => string.Join("|",
        e.Name, e.Phone, e.Email, e.Address, e.City, e.Gstin, e.InterState, e.IsActive);

    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } = new[]
    {
        Col("No",        e => e.SerialNumber),
        Col("Name",      e => e.Name),
        Col("Phone",     e => e.Phone),
        Col("Email",     e => e.Email),
        Col("GSTIN",     e => e.Gstin),
        Col("Address",   e => e.Address),
        Col("City",      e => e.City),
        Col("Inter-state", e => e.InterState),
        Col("Active",    e => e.IsActive),
        Col("Created",   e => e.CreatedLocal),
        Col("Updated",   e => e.UpdatedLocal)
    };

    // ---- Validation (shared by Customer and Supplier) ----

    /// <summary>
    /// Validated fields with the selector of their input element.
    /// </summary>
    public static readonly (string Label, string Selector)[] PartyValidatedFields =
    [
        ("Name",  "#partyNameInput"),
        ("Phone", "#partyPhoneInput"),
        ("Email", "#partyEmailInput"),
        ("Gstin", "#partyGstinInput")
    ];
}
