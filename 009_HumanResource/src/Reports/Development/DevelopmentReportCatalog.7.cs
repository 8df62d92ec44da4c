namespace HumanResource.Reports.Development;

public static partial class DevelopmentReportCatalog
{
}
