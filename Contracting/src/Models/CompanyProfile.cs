using System.ComponentModel.DataAnnotations;

namespace Contracting.Models;

/// <summary>
/// The firm's details, as they appear on proposals and invoices.
/// </summary>
public class CompanyProfile
{
    public int Id { get; set; }

    /// <summary>
    /// This default name is used only until a profile is saved.
    /// </summary>
    [Required, StringLength(150)]
    public string Name { get; set; } = "TaltaNex";

    /// <summary>An optional line shown under the company name on reports.</summary>
    [StringLength(150)]
    public string Tagline { get; set; } = string.Empty;

    [StringLength(150)]
    public string AddressLine1 { get; set; } = string.Empty;

    [StringLength(150)]
    public string AddressLine2 { get; set; } = string.Empty;

    [StringLength(100)]
    public string City { get; set; } = string.Empty;

    [StringLength(30), PhoneNumber]
    public string Phone { get; set; } = string.Empty;

    [StringLength(150), OptionalEmail]
    public string Email { get; set; } = string.Empty;

    [StringLength(15), Gstin]
    public string Gstin { get; set; } = string.Empty;

    /// <summary>The registered firm's legal name. The <see cref="Name"/>
    /// above is what the firm trades as.</summary>
    [StringLength(200)]
    public string LegalName { get; set; } = string.Empty;

    [StringLength(50)]
    public string Constitution { get; set; } = string.Empty;

    /// <summary>The registered state, with its two-letter <see cref="StateCode"/>.</summary>
    [StringLength(50)]
    public string StateName { get; set; } = string.Empty;

    [StringLength(2)]
    public string StateCode { get; set; } = string.Empty;

    /// <summary>Whether the firm is registered for GST at all.</summary>
    public bool IsGstRegistered { get; set; }
    public DateTime? GstRegistrationDate { get; set; }
    [StringLength(30)]
    public string GstRegistrationType { get; set; } = string.Empty;

    [StringLength(300)]
    public string PrincipalPlaceOfBusiness { get; set; } = string.Empty;

    // --- Bank details, printed on tax invoices so customers can pay digitally ---

    [StringLength(150)]
    public string BankAccountName { get; set; } = string.Empty;

    [StringLength(100)]
    public string BankName { get; set; } = string.Empty;

    [StringLength(100)]
    public string BankBranch { get; set; } = string.Empty;

    [StringLength(30)]
    public string BankAccountNumber { get; set; } = string.Empty;

    [StringLength(11)]
    public string BankIfsc { get; set; } = string.Empty;

    /// <summary>A UPI id.</summary>
    [StringLength(100)]
    public string UpiId { get; set; } = string.Empty;

    /// <summary>Whether a bank account number has been entered.</summary>
    public bool HasBankDetails => !string.IsNullOrWhiteSpace(BankAccountNumber);

    // --- Printing ---

    /// <summary>The Windows printer invoices are sent to. Blank means the default printer.</summary>
    [StringLength(200)]
    public string PrinterName { get; set; } = string.Empty;

    /// <summary>Whether a saved invoice is offered for printing straight away.</summary>
    public bool AskToPrintAfterSave { get; set; } = true;

    /// <summary>
    /// The defaults of 9 + 9 intra-state add up to the 18 IGST default, so both kinds of bill come
    /// to the same total.
    /// </summary>
    [Range(0, 100)]
    public decimal DefaultCgstPercent { get; set; } = 9;

    [Range(0, 100)]
    public decimal DefaultSgstPercent { get; set; } = 9;

    [Range(0, 100)]
    public decimal DefaultIgstPercent { get; set; } = 18;

    /// <summary>A copy, for showing the profile in an editor: the fields are tweaked there first,
    /// then copied back with <see cref="CopyFrom"/>.</summary>
    public CompanyProfile Clone() => (CompanyProfile)MemberwiseClone();

    /// <summary>Replaces these fields with another instance's - the one tracked by EF Core is updated
    /// in place rather than swapped out.</summary>
    public void CopyFrom(CompanyProfile source)
    {
        // Id is deliberately not copied, so the tracked entity keeps its key. Any new field must
        // be added here, or edits to it are silently dropped.
        Name = source.Name;
        Tagline = source.Tagline;
        AddressLine1 = source.AddressLine1;
        AddressLine2 = source.AddressLine2;
        City = source.City;
        Phone = source.Phone;
        Email = source.Email;
        IsGstRegistered = source.IsGstRegistered;
        Gstin = source.Gstin;
        LegalName = source.LegalName;
        Constitution = source.Constitution;
        StateName = source.StateName;
        StateCode = source.StateCode;
        GstRegistrationDate = source.GstRegistrationDate;
        GstRegistrationType = source.GstRegistrationType;
        PrincipalPlaceOfBusiness = source.PrincipalPlaceOfBusiness;
        BankAccountName = source.BankAccountName;
        BankName = source.BankName;
        BankBranch = source.BankBranch;
        BankAccountNumber = source.BankAccountNumber;
        BankIfsc = source.BankIfsc;
        UpiId = source.UpiId;
        PrinterName = source.PrinterName;
        AskToPrintAfterSave = source.AskToPrintAfterSave;
        DefaultCgstPercent = source.DefaultCgstPercent;
        DefaultSgstPercent = source.DefaultSgstPercent;
        DefaultIgstPercent = source.DefaultIgstPercent;
    }
}
