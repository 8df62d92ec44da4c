using Microsoft.AspNetCore.Identity;

namespace Best.Core.Models;

/// <summary>A person who signs in.</summary>
public class ApplicationUser : IdentityUser
{
    /// <summary>Set on a seeded or reset password: the user picks a new one before going on.</summary>
    public bool MustChangePassword { get; set; }
}
