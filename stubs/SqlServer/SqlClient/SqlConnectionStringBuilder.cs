// Stand-in for Microsoft.Data.SqlClient's SqlConnectionStringBuilder: reads and writes a SQL Server
// connection string, the server (Data Source) and the database (Initial Catalog) under any of
// their SQL Server keywords; other keywords pass through as written.
using System.Data.Common;

namespace Microsoft.Data.SqlClient;

public sealed class SqlConnectionStringBuilder : DbConnectionStringBuilder
{
    private static readonly string[] DataSourceKeywords = ["Data Source", "Server", "Address", "Addr", "Network Address"];
    private static readonly string[] InitialCatalogKeywords = ["Initial Catalog", "Database"];

    public SqlConnectionStringBuilder(string? connectionString)
    {
        ConnectionString = connectionString ?? string.Empty;
        Canonical(DataSourceKeywords);
        Canonical(InitialCatalogKeywords);
    }

    public string DataSource => Read(DataSourceKeywords);

    public string InitialCatalog
    {
        get => Read(InitialCatalogKeywords);
        set
        {
            foreach (var keyword in InitialCatalogKeywords)
                Remove(keyword);
            this[InitialCatalogKeywords[0]] = value;
        }
    }

    private string Read(string[] keywords)
        => TryGetValue(keywords[0], out var value) ? Convert.ToString(value) ?? string.Empty : string.Empty;

    /// <summary>A synonym keyword is kept under its first, canonical name, as SqlClient does.</summary>
    private void Canonical(string[] keywords)
    {
        foreach (var synonym in keywords.Skip(1))
        {
            if (TryGetValue(synonym, out var value))
            {
                Remove(synonym);
                this[keywords[0]] = value;
            }
        }
    }
}
