using System;

namespace HumanResource.Services;

/// <summary>
/// Исключение печати бейджа.
/// </summary>
public sealed class IdCardException : Exception
{
    /// <summary>
    /// Message is passed through unchanged as the text shown to administrators.
    /// </summary>
    public IdCardException(string message) : base(message)
    {
    }
}
