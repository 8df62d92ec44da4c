namespace Best.Api;

/// <summary>The overall outcome of an API call.</summary>
public enum ApiStatus
{
    /// <summary>The call succeeded.</summary>
    Ok,

    /// <summary>A new record was made.</summary>
    Created,

    /// <summary>The asked-for record was not found.</summary>
    NotFound,

    /// <summary>The call could not be honoured.</summary>
    Invalid,

    /// <summary>The call conflicts with the records already there.</summary>
    Conflict
}
