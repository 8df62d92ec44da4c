namespace Best.Modules;

/// <summary>
/// Which set of screens a copy carries.
/// </summary>
/// <remarks>
/// The Contracting edition is a Best built without the Human Resource and Accounting
/// modules. Which one a copy is is read from appsettings.json before the host exists,
/// because it decides which modules are registered.
/// </remarks>
public static class BestEdition
{
    /// <summary>
    /// This is built once on first use and cached for the life of the process. Changes to the files
    /// after that are not seen here.
    /// </summary>
    private static Microsoft.Extensions.Configuration.IConfiguration? early;

    /// <summary>
    /// Environment variables are added last, so they override both JSON files. With
    /// ASPNETCORE_ENVIRONMENT unset, appsettings.Production.json is read.
    /// </summary>
    private static Microsoft.Extensions.Configuration.IConfiguration Early =>
        early ??= new Microsoft.Extensions.Configuration.ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true)
            .AddJsonFile($"appsettings.{Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") ?? "Production"}.json", optional: true)
            .AddEnvironmentVariables()
            .Build();

    /// <summary>
    /// Whether this build's major version is two or later.
    /// </summary>
    private static bool IsVersionTwo => typeof(BestEdition).Assembly.GetName().Version?.Major >= 2;

    /// <summary>
    /// Two people signed in, and a record saved in one of the modules arriving on the screen
    /// the other is already looking at.
    /// </summary>
    /// <remarks>
    /// The Collaboration feature flag, where it is set at all. Left unset, it is the build -
    /// version one alone, version two with several.
    /// </remarks>
    public static bool IsCollaborationEdition => HasCollaboration(Early);

    /// <inheritdoc cref="IsCollaborationEdition"/>
    public static bool HasCollaboration(Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        // An explicit false turns collaboration off even on a version two build. Only an unset
        // flag falls back to the version.
        bool? set = configuration.GetValue<bool?>("Features:Collaboration");
        return set ?? IsVersionTwo;
    }

    /// <summary>
    /// Whether the Contracting module's steps and help pages should be built.
    /// </summary>
    /// <remarks>
    /// On unless a copy switches it off.
    /// </remarks>
    public static bool HasContracting(Microsoft.Extensions.Configuration.IConfiguration configuration) =>
        configuration.GetValue<bool?>("Features:Contracting") ?? true;

    /// <summary>
    /// Whether the Human Resource module is this copy's.
    /// </summary>
    public static bool HasHumanResource(Microsoft.Extensions.Configuration.IConfiguration configuration) =>
        configuration.GetValue<bool?>("Features:HumanResource") ?? true;

    /// <summary>Whether this copy has the backup-server menu switched on.</summary>
    /// <remarks>
    /// Off unless a copy switches it on.
    /// </remarks>
    public static bool HasServerBackup(Microsoft.Extensions.Configuration.IConfiguration configuration) =>
        configuration.GetValue<bool?>("Features:ServerBackup") ?? false;

    /// <summary>
    /// Whether the Point of Sale module is this copy's.
    /// </summary>
    /// <remarks>
    /// Off unless a copy switches it on.
    /// </remarks>
    public static bool HasPointOfSale(Microsoft.Extensions.Configuration.IConfiguration configuration) =>
        configuration.GetValue<bool?>("Features:PointOfSale") ?? false;

    /// <summary>
    /// Whether the Education module is this copy's.
    /// </summary>
    /// <remarks>
    /// Off unless a copy switches it on - an upgraded copy that never turned it on opens
    /// exactly as it did.
    /// </remarks>
    public static bool HasEducation(Microsoft.Extensions.Configuration.IConfiguration configuration) =>
        configuration.GetValue<bool?>("Features:Education") ?? false;

    /// <summary>
    /// Whether the Accounting module is this copy's.
    /// </summary>
    /// <remarks>
    /// Off unless a copy switches it on - an upgraded copy that never turned it on opens
    /// exactly as it did.
    /// </remarks>
    public static bool HasAccounting(Microsoft.Extensions.Configuration.IConfiguration configuration) =>
        configuration.GetValue<bool?>("Features:Accounting") ?? false;

    /// <summary>
    /// Whether the sign-in page carries the forms that register a demonstration and ask for
    /// a quotation.
    /// </summary>
    /// <remarks>
    /// The flag where it is set at all. Where it is not set, it is the demo seed's switch.
    /// </remarks>
    public static bool OffersDemoRequests(Microsoft.Extensions.Configuration.IConfiguration configuration) =>
        configuration.GetValue<bool?>("DemoRequests:Enabled") ?? configuration.GetValue<bool>("Demo:SeedOnStart");

    /// <summary>
    /// Whether this copy is the Contracting one: Contracting on, Human Resource and Accounting off.
    /// </summary>
    public static bool IsContractingOnly(Microsoft.Extensions.Configuration.IConfiguration configuration) =>
        HasContracting(configuration) && !HasHumanResource(configuration) && !HasAccounting(configuration);

    /// <summary>
    /// The user manual's file name for this copy to serve and offer to download.
    /// </summary>
    public static string UserManualFile(Microsoft.Extensions.Configuration.IConfiguration configuration) =>
        DocumentFile(configuration, "Best-User-Manual.docx");

    /// <summary>
    /// The Contracting copy's own version of a document's name, and the name it has anyway
    /// for every other copy.
    /// </summary>
    public static string DocumentFile(Microsoft.Extensions.Configuration.IConfiguration configuration, string fullFile) =>
        DocumentFile(IsContractingOnly(configuration), fullFile);

    /// <summary>
    /// The argument-taking form, for callers that have no configuration at hand.
    /// </summary>
    public static string DocumentFile(bool contractingOnly, string fullFile) =>
        contractingOnly
            ? Path.GetFileNameWithoutExtension(fullFile) + "-Contracting" + Path.GetExtension(fullFile)
            : fullFile;

    /// <summary>
    /// The deployed page this copy's help opens.
    /// </summary>
    /// <remarks>
    /// One page each - the Contracting copy opens straight to its own guide.
    /// </remarks>
    public static string HelpPage(Microsoft.Extensions.Configuration.IConfiguration configuration) =>
        IsContractingOnly(configuration) ? "help/user-manual-contracting.html" : "help/user-manual.html";

    /// <summary>
    /// The introduction's questions this copy answers, in reading order.
    /// </summary>
    /// <remarks>
    /// Only the ones whose answers this copy actually has modules for.
    /// </remarks>
    public static IReadOnlyList<string> HelpQuestions(Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        // The questions depend on the modules present. With Contracting, Human Resource and
        // Accounting the list is invoice, employee, backup. With Contracting alone it is invoice,
        // customer, backup. With Accounting alone it is receipt voucher, backup.
        var questions = new List<string>();
        if (HasContracting(configuration)) questions.Add("How do I print an invoice?");
        if (HasHumanResource(configuration)) questions.Add("How do I add an employee?");
        else if (HasContracting(configuration)) questions.Add("How do I add a customer?");
        // The receipt voucher question is offered only when Contracting is absent.
        if (HasAccounting(configuration) && !HasContracting(configuration)) questions.Add("How do I enter a receipt voucher?");
        // The backup question is always added, and always last.
        questions.Add("How do I take a backup?");
        return questions;
    }

    /// <summary>
    /// <see cref="HelpPage"/> for the copy this process is running.
    /// </summary>
    public static string HelpPageForThisBuild => HelpPage(Early);
}
