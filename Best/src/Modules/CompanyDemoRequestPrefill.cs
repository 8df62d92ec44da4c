using Best.Core.DemoRequests;
using Best.Core.Models;
using Contracting.Data;
using Contracting.Models;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;

namespace Best.Modules;

/// <summary>
/// Fills the demo request form from the company's own profile.
/// </summary>
public sealed class CompanyDemoRequestPrefill(IDbContextFactory<ContractingDbContext> dbFactory)
    : IDemoRequestPrefill
{
    /// <summary>
    /// The user argument is not used. The form is filled from the company profile alone.
    /// </summary>
    public async Task<DemoRequestForm> PrefillAsync(ClaimsPrincipal user)
    {
        var form = new DemoRequestForm();
        // Any failure reading the profile is swallowed. The caller then gets an empty form, never
        // an exception.
        try
        {
            CompanyProfile p = await CompanySettings.GetAsync(dbFactory);
            form.Company = p.Name;
            form.Phone = p.Phone;
            form.City = p.City;
            form.Email = p.Email;
        }
        catch (Exception)
        {
            // When the company profile cannot be read, the form stays blank.
        }

        return form;
    }
}
