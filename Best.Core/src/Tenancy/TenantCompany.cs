namespace Best.Core.Tenancy;

/// <summary>A tenant's company details for its documents: address, contact, tax and bank.</summary>
public sealed class TenantCompanyDetails
{
    public string AddressLine1 { get; set; } = string.Empty;
    public string AddressLine2 { get; set; } = string.Empty;
    public string City { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Gstin { get; set; } = string.Empty;
    public string BankName { get; set; } = string.Empty;
    public string BankBranch { get; set; } = string.Empty;
    public string BankAccountName { get; set; } = string.Empty;
    public string BankAccountNumber { get; set; } = string.Empty;
    public string BankIfsc { get; set; } = string.Empty;
    public string UpiId { get; set; } = string.Empty;
}

/// <summary>Where a tenant's company details are kept, by company name.</summary>
public interface ITenantCompanyStore
{
    Task<TenantCompanyDetails> LoadAsync(string companyName);

    Task SaveAsync(string companyName, TenantCompanyDetails details);
}
