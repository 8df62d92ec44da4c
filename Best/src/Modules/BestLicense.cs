using Contracting.Models;

namespace Best.Modules;

/// <summary>
/// Every place that names the Best edition's codes and key.
/// </summary>
public static class BestLicense
{
    /// <summary>
    /// What a key printed and encoded now answers to.
    /// </summary>
    public const string ProductCode = "TaltaNex";

    /// <summary>
    /// The public half of the key pair a code and a key are signed with. A program can
    /// only check a key, never make one.
    /// </summary>
    public const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEZG+035igJTgmuKmFBrx34bcSWeNfNziTg5mEWcmk58YbmYDymOkp/Xc7CYkUxPC7TmcO/NJuhkNibzwrAGKdOg==";

    /// <summary>
    /// The records a copy's trial is settled by: the rows a licensed company starts
    /// entering, and so the rows a trial lets a demonstration be taken through before it
    /// has to stop. Everything else is what setting the copy up costs, and is not counted.
    /// </summary>
    public static readonly IReadOnlyList<Type> TrialCountedEntities =
    [
        typeof(Proposal), typeof(Invoice), typeof(Receipt), typeof(ProjectExpense), typeof(PurchaseBill),
    ];
}
