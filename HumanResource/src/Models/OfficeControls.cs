using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace HumanResource.Models;

#if OTHER_VERSIONS // another version of EmployeeDocumentType; the callers use Models/Enums.cs
/// <summary>What kind of identity document an
/// <see cref="EmployeeDocument"/> is.</summary>
public enum EmployeeDocumentType
{
    /// <summary>
    /// The enum's numeric values follow this order, so inserting a member in the middle changes the
    /// meaning of stored values.
    /// </summary>
    Photo, Certificate, BankDetails, Aadhaar, Pan, DrivingLicence, Passport, ExperienceCertificate
}
#endif

/// <summary>
/// Display/validation helpers for <see cref="EmployeeDocumentType"/>.
/// </summary>
public static class EmployeeDocumentTypes
{
    /// <summary>Display text for a document type.</summary>
    public static string Label(EmployeeDocumentType type) => type switch
    {
        EmployeeDocumentType.Photo => "Photo",
        EmployeeDocumentType.Certificate => "Certificate (educational / other)",
        EmployeeDocumentType.BankDetails => "Bank details copy",
        EmployeeDocumentType.Aadhaar => "Aadhaar copy",
        EmployeeDocumentType.Pan => "PAN copy",
        EmployeeDocumentType.DrivingLicence => "Driving licence",
        EmployeeDocumentType.Passport => "Passport copy",
        EmployeeDocumentType.ExperienceCertificate => "Experience certificate",
        _ => type.ToString(),
    };

    /// <summary>True for types that are a single live record per
    /// employee at a time — a new one supersedes the previous.
    /// Certificates are open-ended, each a separate live entry.</summary>
    public static bool IsSingleValued(EmployeeDocumentType type) =>
        type != EmployeeDocumentType.Certificate
        && type != EmployeeDocumentType.ExperienceCertificate;

    /// <summary>True for the document types whose document number is
    /// masked.</summary>
    public static bool IsMasked(EmployeeDocumentType type) =>
        type is EmployeeDocumentType.Pan
            or EmployeeDocumentType.DrivingLicence;

    /// <summary>True when the uploaded file must be an image (photo
    /// only).</summary>
    public static bool MustBeImage(EmployeeDocumentType type) =>
        type == EmployeeDocumentType.Photo;

    /// <summary>True when the type requires a file at upload time
    /// (photo only).</summary>
    public static bool FileRequired(EmployeeDocumentType type) =>
        type == EmployeeDocumentType.Photo;

    /// <summary>Every document type, in display order.</summary>
    public static IReadOnlyList<EmployeeDocumentType> All { get; } =
        Enum.GetValues<EmployeeDocumentType>();
}

/// <summary>
/// One document in an employee's profile — a photo, certificate, or
/// statutory/identity document. Single-valued types are superseded,
/// never overwritten: the prior record stays with
/// <see cref="IsSuperseded"/> set. Only the stored file name and
/// metadata are persisted here.
/// </summary>
public class EmployeeDocument : HrRecord
{
    /// <summary>
    /// No Range check here, unlike the trainee entities, so a 0 employee id passes model
    /// validation.
    /// </summary>
    public int EmployeeId { get; set; }
    public Employee? Employee { get; set; }

    public EmployeeDocumentType DocumentType { get; set; } = EmployeeDocumentType.Certificate;

    [StringLength(60)] public string? DocumentNumber { get; set; }

    /// <summary>
    /// Stored as a date-only column, so any time part is dropped on save.
    /// </summary>
    [Column(TypeName = "date")] public DateTime? IssueDate { get; set; }

    [Column(TypeName = "date")] public DateTime? ValidUntil { get; set; }

    [StringLength(300)] public string? Remarks { get; set; }

    /// <summary>File name the upload is stored under; null when no
    /// electronic file was recorded.</summary>
    [StringLength(100)] public string? StoredFileName { get; set; }

    /// <summary>Original file name as uploaded.</summary>
    [StringLength(200)] public string? FileName { get; set; }

    [StringLength(100)] public string? ContentType { get; set; }

    /// <summary>
    /// Size in bytes as recorded with the upload; stays 0 when no file was stored.
    /// </summary>
    public long FileSize { get; set; }

    public bool IsSuperseded { get; set; }

    public DateTime? SupersededUtc { get; set; }

    /// <summary>
    /// Set on the old record together with IsSuperseded and SupersededUtc to point at the document
    /// that replaced it.
    /// </summary>
    public int? SupersededByDocumentId { get; set; }

    /// <summary>
    /// Both null and empty file names count as having no file.
    /// </summary>
    [NotMapped] public bool HasFile => !String.IsNullOrEmpty(StoredFileName);

    [NotMapped] public string TypeLabel => EmployeeDocumentTypes.Label(DocumentType);
}

#if OTHER_VERSIONS // another version of AssetStatus; the callers use Models/Enums.cs
/// <summary>Lifecycle of an issued asset.</summary>
public enum AssetStatus { Issued, Returned, PartiallyReturned }
#endif

/// <summary>
/// An asset one employee has been issued — laptops, mobile phones, ID
/// cards, tools, uniforms, sim cards. Issue/return tracking plus
/// recovery on final settlement.
/// </summary>
public class EmployeeAsset : HrEntity
{
    public int EmployeeId { get; set; }
    public Employee? Employee { get; set; }

    public AssetType AssetType { get; set; } = AssetType.Laptop;

    [Required(ErrorMessage = "The Description is required.")]
    [StringLength(150)] public string Description { get; set; } = string.Empty;

    [StringLength(60)] public string? Identifier { get; set; }

    public DateTime IssuedOn { get; set; }

    [StringLength(200)] public string? ConditionAtIssue { get; set; }

    /// <summary>Asset value, for recovery decisions.</summary>
    [Range(typeof(decimal), "0", "9999999999999", ErrorMessage = "The Value cannot be negative.")]
    public decimal Value { get; set; }

    public AssetStatus Status { get; set; } = AssetStatus.Issued;

    public DateTime? ReturnedOn { get; set; }

    /// <summary>
    /// Not nullable, so an unreturned asset still holds the enum's zero value.
    /// </summary>
    public AssetCondition ReturnCondition { get; set; }

    [StringLength(200)] public string? ReturnNotes { get; set; }

    /// <summary>What is recovered against this asset on final
    /// settlement (lost/damaged/unreturned). 0 = fully settled.</summary>
    [Range(typeof(decimal), "0", "9999999999999", ErrorMessage = "The Recovery amount cannot be negative.")]
    public decimal RecoveryAmount { get; set; }

    [NotMapped] public string Display => SerialNumber + " - " + Description;
}

/// <summary>
/// An employee-exit / relieving case. <see cref="Status"/> advances
/// through Requested → Accepted → Relieved (or Withdrawn).
/// </summary>
public class RelievingRequest : HrEntity
{
    public int EmployeeId { get; set; }
    public Employee? Employee { get; set; }

    public DateTime RequestedOn { get; set; }

    [StringLength(300)] public string? Reason { get; set; }

    public RelievingStatus Status { get; set; } = RelievingStatus.Requested;

    /// <summary>Notice period in days.</summary>
    [Range(0, 3650, ErrorMessage = "The Notice period cannot be negative.")]
    public int NoticeDays { get; set; }

    /// <summary>The last working day of the notice period.</summary>
    public DateTime LastWorkingDay { get; set; }

    /// <summary>When the no-due was issued, alongside
    /// <see cref="NoDueIssuedBy"/>.</summary>
    public DateTime? NoDueIssuedOn { get; set; }

    [StringLength(256)] public string? NoDueIssuedBy { get; set; }

    [StringLength(300)] public string? Notes { get; set; }

    /// <summary>
    /// Requested and Accepted count as live; Relieved and Withdrawn do not.
    /// </summary>
    [NotMapped] public bool IsLive =>
        Status is RelievingStatus.Requested
            or RelievingStatus.Accepted;

    /// <summary>True once the No Due Certificate has been issued.</summary>
    [NotMapped] public bool HasNoDue => NoDueIssuedOn != null;
}

/// <summary>
/// A company holiday on a specific date.
/// </summary>
public class Holiday : HrEntity
{
    [Required(ErrorMessage = "The Name is required.")]
    [StringLength(100)] public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Date-only column, so two holidays compare by day without any time part.
    /// </summary>
    [Column(TypeName = "date")]
    public DateTime Date { get; set; }

    [StringLength(200)] public string? Notes { get; set; }

    /// <summary>The calendar year of <see cref="Date"/>.</summary>
    [NotMapped] public int Year => Date.Year;
}
