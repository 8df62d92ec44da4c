/*
 * Role names kept as string constants, plus a combined value and a list of roles.
 */
namespace Contracting.Models;

/// <summary>
/// Application roles.
/// </summary>
public static class AppRoles
{
    public const string SuperAdmin = "SuperAdmin";
    public const string Admin = "Admin";
    public const string SalesRepresentative = "SalesRepresentative";
    public const string Cashier = "Cashier";
    public const string Support = "Support";

    /// <summary>
    /// Both names joined by a comma into one string, e.g. "SuperAdmin,Admin".
    /// </summary>
    public const string SuperAdminOrAdmin = SuperAdmin + "," + Admin;

    /// <summary>
    /// Support is not in this list, so code iterating All skips it.
    /// </summary>
    public static readonly string[] All = { SuperAdmin, Admin, SalesRepresentative, Cashier };
}
