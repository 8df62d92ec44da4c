/*
 * Finds and loads .repx report layouts, looking first in a per-tenant user folder and then in the
 * folder bundled with the application. EnsureUserCopies fills the user folder with the bundled
 * layouts and never overwrites a file already there. Create tries each folder in turn and returns
 * a plain report instance when no layout loads. Export writes a starter layout whose Lines table
 * schema is built from DocumentLineRow's properties.
 */
using System.Data;
using System.Text.RegularExpressions;
using DevExpress.XtraReports.UI;
using Best.Core.Hosting;
using Microsoft.Extensions.Logging;

namespace Contracting.Reports;

public static class ReportTemplates
{
    public const string FolderName = "Reports";

    private static string? userFolder;
    public static string UserFolder
    {
        // A value that has been set takes precedence. Otherwise the tenant path is worked out
        // again on each read.
        get => userFolder ?? AppDataPaths.CombineForTenant("Best", FolderName);
        set => userFolder = value;
    }

    public static string BundledFolder { get; set; } =
        Path.Combine(AppContext.BaseDirectory, FolderName);

    /// <summary>
    /// User copies come first, so an edited layout is used ahead of the bundled one.
    /// </summary>
    private static IEnumerable<string> SearchFolders =>
        new[] { UserFolder, BundledFolder };

    public static T Create<T>(string templateName, ILogger? logger = null)
        where T : DocumentXtraReport, new()
    {
        foreach (var folder in SearchFolders)
        {
            string path = Path.Combine(folder, templateName + ".repx");
            if (!File.Exists(path)) continue;
            var report = new T();
            // A layout that exists but fails to load or rebind is logged and disposed, and the
            // search moves on to the next folder.
            try
            {
                report.LoadLayoutFromXml(path);
                report.RebindControls();
                return report;
            }
            catch (Exception ex)
            {
                logger?.LogError(ex,
                    "Report layout {Path} could not be used - falling back to the next layout", path);
                report.Dispose();
            }
        }
        // No folder held a usable layout, so a new report is returned with no layout loaded.
        return new T();
    }

    public static void EnsureUserCopies(ILogger? logger = null)
    {
        try
        {
            if (!Directory.Exists(BundledFolder)) return;
            Directory.CreateDirectory(UserFolder);
            foreach (var file in Directory.GetFiles(BundledFolder, "*.repx"))
            {
                string copy = Path.Combine(UserFolder, Path.GetFileName(file));
                // Files already in the user folder are left as they are, so edits to them are
                // kept.
                if (!File.Exists(copy)) File.Copy(file, copy);
            }
        }
        catch (Exception ex)
        {
            // A failure here is only logged, and Create can still read from the bundled folder.
            logger?.LogWarning(ex,
                "Could not create the editable report layouts in {Folder}", UserFolder);
        }
    }

    /// <summary>Writes a starter '.repx' layout for tooling to open and edit.</summary>
    public static void Export(DocumentXtraReport report, string path)
    {
        var dataSet = new DataSet("DocumentReport");
        var lines = dataSet.Tables.Add("Lines");
        foreach (var property in typeof(DocumentLineRow).GetProperties())
            lines.Columns.Add(property.Name, Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType);
        report.DataSourceSchema = dataSet.GetXmlSchema();
        report.DataMember = lines.TableName;
        report.SaveLayoutToXml(path);
        // Cleared after saving, so the report passed in is not left bound to the Lines member.
        report.DataMember = string.Empty;

        // SaveLayoutToXml records the class it was called on ("DocumentXtraReport"), which cannot be
        // found again when the file is loaded.
        string xml = File.ReadAllText(path);
        // The count argument 1 replaces only the first ControlType attribute in the file.
        xml = new Regex("ControlType=\"[^\"]*\"").Replace(
            xml, "ControlType=\"DevExpress.XtraReports.UI.XtraReport, " + typeof(XtraReport).Assembly.FullName + "\"", 1);
        File.WriteAllText(path, xml);
    }
}
