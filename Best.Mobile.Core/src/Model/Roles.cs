namespace Best.Mobile.Core.Model;

/// <summary>The server's role names that decide who may use the app.</summary>
public static class Roles
{
    public const string SuperAdmin = "SuperAdmin";
    public const string Admin = "Admin";
}
