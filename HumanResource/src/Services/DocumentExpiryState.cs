using HumanResource.Models;

namespace HumanResource.Services;

/// <summary>Driving-licence document expiry state, computed on demand from
/// <see cref="EmployeeDocument.ExpiryDate"/>.</summary>
public enum DocumentExpiryState
{
    /// <summary>No expiry date recorded — nothing to flag.</summary>
    None,
    /// <summary>Expiry date is in the future but more than the warning window away.</summary>
    Valid,
    /// <summary>Expiry date is within the warning window (default 30 days) ahead of today.</summary>
    ExpiringSoon,
    /// <summary>Expiry date is today or in the past.</summary>
    Expired,
}
