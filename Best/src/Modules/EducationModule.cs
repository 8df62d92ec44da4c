/*
 * Describes the education module to the host: its key, caption, route, icon and sort order, a menu
 * of pages under group headings, one dashboard snapshot section, and the services it registers.
 * Each page carries a comma-separated role list, Office or Counter, so only the money-taking pages
 * also admit the cashier. The two constructor flags are read only in ConfigureServices, where they
 * decide whether the accounting posting service and the Human resource staff link are registered
 * at all. ConnectionString picks the education database: a named connection when single-database
 * mode is on or one is configured, otherwise a sibling of the default database.
 */
using System.Collections.Generic;
using System.Data.Common;
using Best.Components.Pages.Dashboard;
using Best.Core.Modules;
using Education;
using Education.Data;
using Best.EducationStaff;
using Best.Receivables;
using Best.EducationAccounting;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Best.Modules;

/// <summary>
/// The education module: students, fees, exams, library, transport, hostel and mess pages, the dashboard snapshot,
/// and the services it registers.
/// </summary>
public sealed class EducationModule : IAppModule
{
    /// <summary>When Accounting is on, the education accounting service is registered.</summary>
    private readonly bool accounting;

    /// <summary>When Human resource is on, the staff link to Human resource is registered.</summary>
    private readonly bool humanResource;

    /// <summary>Office work - sums, rosters, books, days: superadmin, admin.</summary>
    private const string Office = "SuperAdmin,Admin";

    /// <summary>Counter work - taking money, so the cashier as well.</summary>
    private const string Counter = "SuperAdmin,Admin,Cashier";

    /// <summary>
    /// Both flags default to false, so a bare new EducationModule() registers neither
    /// EduAccountingService nor EduStaffLink; the caller that builds the module has to pass true
    /// for each companion module that is switched on.
    /// </summary>
    public EducationModule(bool accounting = false, bool humanResource = false)
    {
        // The flags are readonly and set only here, so a module instance keeps the same answer for
        // every ConfigureServices call made on it.
        this.accounting = accounting;
        this.humanResource = humanResource;
    }

    /// <inheritdoc />
    public string Key => "Education";

    /// <inheritdoc />
    public string Caption => "Education";

    /// <inheritdoc />
    public string Description => "Students, fees, exams and more.";

    /// <inheritdoc />
    public string Route => "/education";

    /// <inheritdoc />
    public string Icon => "employee";

    /// <inheritdoc />
    public int SortOrder => 5;

    /// <inheritdoc />
    public IReadOnlyList<ModulePage> Pages { get; } = new[]
    {
        // Admissions.
        ModulePage.Group("Students"),
        new ModulePage("Students", "Admission number, class, guardian, concession.", "/education/students", "employee", Office, search: "student admission roll pupil guardian parent"),
        new ModulePage("Parents", "Parents and guardians, and their children.", "/education/parents", "employee", Office, search: "parent guardian father mother sibling family contact"),
        new ModulePage("Admissions", "Applications: approve, then admit as a student.", "/education/admissions", "quote", Office, search: "application admission enquiry approve admit enrol"),
        new ModulePage("Attendance", "Mark a class for the day; see the percentage.", "/education/attendance", "attendance", Office, search: "attendance present absent register percentage"),
        new ModulePage("Promotion", "Year end: move a class up, keep some back.", "/education/promotion", "transfer", Office, search: "promotion promote next class year end detain pass out"),

        // Fees.
        ModulePage.Group("Fees"),
        new ModulePage("Fee Invoices", "What a student is charged, with concession.", "/education/fee-invoices", "invoice", Counter, search: "fee invoice demand bill concession late fee fine"),
        new ModulePage("Fee Receipts", "Money received on a fee invoice.", "/education/fee-receipts", "sale", Counter, search: "fee receipt payment collection exam fee"),
        new ModulePage("Fee Run", "Make a class's invoices, or the exam fees.", "/education/fee-run", "calculator", Office, search: "generate invoices fee structure exam fee collection term"),
        new ModulePage("Caution Deposits", "Deposits held, to refund when a student leaves.", "/education/caution-deposits", "money_out", Counter, search: "caution deposit security deposit"),
        new ModulePage("No Due Certificates", "Nothing owed: fees, library books, fines.", "/education/no-due", "document", Office, search: "no due certificate clearance dues"),
        new ModulePage("Deposit Refunds", "Deposit paid back on a No Due Certificate.", "/education/deposit-refunds", "money_out", Office, search: "refund caution deposit deduction fine adjustment"),

        // Exams.
        ModulePage.Group("Examinations"),
        new ModulePage("Examinations", "An exam, its dates and its fee.", "/education/exams", "report", Office, search: "exam examination test annual quarterly"),
        new ModulePage("Exam Schedule", "Each class's papers: date, session, marks.", "/education/exam-schedule", "list", Office, search: "exam schedule time table papers date session"),
        new ModulePage("Hall Allocation", "Seat a session's candidates, hall by hall.", "/education/hall-allocation", "organization", Office, search: "hall allocation seating arrangement plan notice exam hall"),
        new ModulePage("Marks", "A paper's marks sheet for the class.", "/education/marks", "audit_changehistory", Office, search: "marks entry sheet absent"),
        new ModulePage("Results", "Totals, pass or fail, grade and rank.", "/education/results", "kpi_scorecard", Office, search: "result rank grade percentage pass fail report card"),
        new ModulePage("Certificates", "Hall ticket, mark sheet, TC, conduct, provisional.", "/education/certificates", "document", Office, search: "hall ticket mark sheet transfer certificate tc conduct provisional issue"),

        // Timetable and notices.
        ModulePage.Group("Classes and notices"),
        new ModulePage("Timetable", "Periods by class, teacher and room - no clashes.", "/education/timetable", "attendance", Office, search: "timetable period class teacher room clash"),
        new ModulePage("Notice Board", "Notices for everyone or one class.", "/education/notices", "list", Office, search: "notice board announcement circular holiday event"),
        new ModulePage("Newspapers", "English and regional papers, and where kept.", "/education/newspapers", "document", Office, search: "newspaper news paper english regional notice board"),

        // Library.
        ModulePage.Group("Library"),
        new ModulePage("Library Books", "Titles, copies owned and on the shelf.", "/education/books", "folder", Office, search: "library book title isbn copies"),
        new ModulePage("Book Issues", "Books lent and returned, with the fine.", "/education/book-issues", "order_item", Office, search: "library issue return fine overdue lost"),

        // Transport.
        ModulePage.Group("Transport"),
        new ModulePage("Transport", "Students on a route and vehicle.", "/education/transport", "transfer", Office, search: "transport bus route student pickup"),
        new ModulePage("Routes", "Transport routes and the monthly fee.", "/education/routes", "list", Office, search: "route transport bus"),
        new ModulePage("Vehicles", "Vehicles, seats, driver and route.", "/education/vehicles", "list", Office, search: "vehicle bus van driver seats"),

        // Hostel.
        ModulePage.Group("Hostel"),
        new ModulePage("Room Allotment", "Who stays in which hostel room and bed.", "/education/hostel-allotment", "employee", Office, search: "hostel room allot allotment bed stay vacate shift boarder"),
        new ModulePage("Out-Passes", "Hostel students going out and coming back.", "/education/out-passes", "transfer", Office, search: "out pass outpass leave hostel gate late return warden"),
        new ModulePage("Hostel Visitors", "Who visited which hostel student, when.", "/education/hostel-visitors", "list", Office, search: "visitor register hostel gate parent visit"),
        new ModulePage("Hostels", "Boys' and girls' hostels, warden, kitchen, rent.", "/education/hostels", "organization", Office, search: "hostel boys girls warden rent boarding"),
        new ModulePage("Hostel Rooms", "Rooms, floors and beds - the capacity.", "/education/hostel-rooms", "organization", Office, search: "hostel room bed capacity floor dormitory"),

        // Mess and canteen.
        ModulePage.Group("Mess and canteen"),
        new ModulePage("Meal Count", "How many to cook for, and who ate.", "/education/meal-count", "calculator", Office, search: "meal count mess kitchen breakfast lunch dinner snacks"),
        new ModulePage("Weekly Menu", "Each kitchen's menu, day by day.", "/education/weekly-menu", "list", Office, search: "menu mess food kitchen weekly breakfast lunch dinner"),
        new ModulePage("Kitchens & Dining", "Common or a hostel's own; the mess fee.", "/education/kitchens", "category", Office, search: "kitchen dining mess common separate fee hall"),
        new ModulePage("Canteen", "Snacks, tea, coffee, juice - billed in Point Of Sale.", "/education/canteen", "sale", Office, search: "canteen snacks tea coffee juice cool drinks"),

        // Assets and vendors.
        ModulePage.Group("Assets and vendors"),
        new ModulePage("Assets", "What the institution owns, and its state.", "/education/assets", "category", Office, search: "asset equipment furniture inventory"),
        new ModulePage("Vendors", "Whom the institution buys from.", "/education/vendors", "vendor", Office, search: "vendor supplier"),

        // Setup.
        ModulePage.Group("Setup"),
        new ModulePage("Academic Years", "The years, and which one is current.", "/education/academic-years", "report", Office, search: "academic year session current"),
        new ModulePage("Departments", "Departments of the institution.", "/education/departments", "organization", Office),
        new ModulePage("Classes", "Classes, their sections and subjects.", "/education/classes", "category", Office, search: "class section standard year course subjects"),
        new ModulePage("Subjects", "Subjects taught.", "/education/subjects", "list", Office),
        new ModulePage("Staff", "Teaching and other staff of the institution.", "/education/staff", "employee", Office, search: "teacher staff faculty lecturer"),
        new ModulePage("Rooms and Halls", "Class rooms and exam halls, with seating.", "/education/rooms", "organization", Office, search: "room hall class room capacity seating rows columns"),
        new ModulePage("Fee Categories", "Kinds of fee: tuition, exam, transport.", "/education/fee-categories", "list", Office),
        new ModulePage("Fee Structure", "What each class pays, per year.", "/education/fee-structure", "calculator", Office, search: "fee structure amount class year"),
        new ModulePage("Education Settings", "Fines, pass mark, grades, accounts.", "/education/settings", "calculator", Office, search: "education settings late fee fine grade scale pass mark accounts posting"),
    };

    /// <inheritdoc />
    public IReadOnlyList<HomeSection> HomeSections { get; } = new[]
    {
        new HomeSection("snapshot", typeof(EduSnapshotSection), Office, 50),
    };

    /// <inheritdoc />
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        // The module is on.
        services.AddSingleton(new EducationFeature(true));

        // Factory only - callers open a context per operation.
        BestDatabase.AddModuleDbContextFactory<EducationDbContext>(services, configuration, ConnectionString(configuration),
            "edu", o => new EducationDbContext(o));

        // Fee receivables.
        PointOfSaleServices.TryAddTimeProvider(services);
        // AddScoped appends a registration rather than replacing one, so this source sits
        // alongside any other IReceivableSource registrations, and resolving
        // IEnumerable<IReceivableSource> yields all of them; each scope gets its own
        // EducationReceivables instance.
        services.AddScoped<IReceivableSource, EducationReceivables>();

        // Education's postings to the books, when Accounting is on.
        if (accounting)
        {
            // With accounting false there is no registration at all, so
            // GetRequiredService<EduAccountingService>() throws InvalidOperationException and
            // GetService returns null; constructor injection of it into another service would fail
            // the same way.
            services.AddScoped<EduAccountingService>();
        }

        // The staff link to Human resource, when that module is on.
        if (humanResource)
        {
            // Same rule as the accounting service: with humanResource false, EduStaffLink is
            // absent from the container, and anything that resolves it or takes it as a
            // constructor parameter fails at resolution time.
            services.AddScoped<EduStaffLink>();
        }
    }

    /// <summary>
    /// Education's connection string: the EducationConnection in single-database mode or when it is set; otherwise
    /// the default connection with "_Education" appended to its catalogue.
    /// </summary>
    public static string ConnectionString(IConfiguration configuration)
    {
        // The named connection wins in two cases: single-database mode, or an EducationConnection
        // entry that is present and non-empty. An entry set to an empty string counts as unset and
        // falls through to the derived catalogue below.
        if (BestDatabase.IsSingle(configuration)
            || !string.IsNullOrEmpty(configuration.GetConnectionString("EducationConnection")))
        {
            // Both cases go through the same lookup by the EducationConnection name; what that
            // lookup returns in single-database mode is decided inside BestDatabase.Connection,
            // not here.
            return BestDatabase.Connection(configuration, "EducationConnection");
        }

        // SqlConnectionStringBuilder parses the default connection string, so a malformed one
        // throws ArgumentException here rather than later when a context opens a connection.
        var companyDb = new SqlConnectionStringBuilder(BestDatabase.Connection(configuration, "DefaultConnection"));
        // Only the catalogue changes: a default connection with Initial Catalog "Best" yields
        // "Best_Education" on the same server with the same credentials, keeping each module's
        // tables in its own database.
        companyDb.InitialCatalog += "_Education";
        // The string is rebuilt from the builder, so every key other than the catalogue carries
        // over from the default connection, though key spelling and order may differ from the text
        // in configuration.
        return companyDb.ConnectionString;
    }

    /// <summary>Education's DbContext types.</summary>
    public System.Collections.Generic.IReadOnlyList<System.Type> DbContextTypes
        => new[] { typeof(EducationDbContext) };
}
