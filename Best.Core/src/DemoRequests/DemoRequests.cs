using System.Security.Claims;
using Best.Core.Data;
using Best.Core.Models;
using Best.Core.Modules;
using Microsoft.EntityFrameworkCore;

namespace Best.Core.DemoRequests;

/// <summary>The demonstration request form: who asks, and how to reach them.</summary>
public sealed class DemoRequestForm
{
    public string Company { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string City { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
}

/// <summary>Fills the form in from what the application already knows about the signed-in user.</summary>
public interface IDemoRequestPrefill
{
    Task<DemoRequestForm> PrefillAsync(ClaimsPrincipal user);
}

/// <summary>Demonstration requests: the form, prefilled where a prefill is registered, and the requests kept.</summary>
public sealed class DemoRequestService(IDbContextFactory<CoreDbContext> factory, TimeProvider clock, IDemoRequestPrefill? prefill = null)
{
    /// <summary>Who asks: the roles that keep the company profile the form is filled from.</summary>
    public const string Roles = "SuperAdmin,Admin";

    /// <summary>The form's entry on the Administration menu.</summary>
    public static AdminLink Link { get; } = new("Request a Demo", "demo-request", "info", Roles,
        "Ask for a demonstration of the product: who you are and how to reach you.");

    public async Task<DemoRequestForm> StartAsync(ClaimsPrincipal user) =>
        prefill is null ? new DemoRequestForm() : await prefill.PrefillAsync(user);

    public async Task<int> SubmitAsync(DemoRequestForm form, ClaimsPrincipal user)
    {
        if (string.IsNullOrWhiteSpace(form.Company) || (string.IsNullOrWhiteSpace(form.Phone) && string.IsNullOrWhiteSpace(form.Email)))
            throw new ArgumentException("Give the company and a phone number or an e-mail address.");
        await using var context = await factory.CreateDbContextAsync();
        var request = new DemoRequest
        {
            Company = form.Company.Trim(), Phone = form.Phone.Trim(), City = form.City.Trim(), Email = form.Email.Trim(),
            UserId = user.FindFirstValue(ClaimTypes.NameIdentifier), RequestedUtc = clock.GetUtcNow().UtcDateTime
        };
        context.Add(request);
        await context.SaveChangesAsync();
        return request.Id;
    }
}
