/*
 * Defines the five Human Resource entities (departments, employees, attendance, leave and salary
 * payments) as EntityDef values, each tying a key and route to a remote resource with a short
 * prefix, a list of form fields and the lambdas that render a list row. Lookup fields link
 * entities by resource key: attendance, leave and salary payments pick from "employees", and an
 * employee picks from "departments". Enrich callbacks copy the linked record's name into a derived
 * key (departmentName or employeeName) through the supplied find callback, and the row lambdas
 * then read that derived key. The project lookup on attendance instead loads its items from an API
 * path.
 */
using System.Text.Json.Nodes;
using Best.Api.Contracts;
using Best.Mobile.Core.Model;
using static Best.Mobile.Core.Model.Values;

namespace Best.Mobile.HumanResource;

/// <summary>
/// The Human Resource module.
/// </summary>
public sealed class HumanResourceCatalog
{
    /// <summary>
    /// Built once per catalog instance, in the order Departments, Employees, Attendance, Leave,
    /// SalaryPayments; each factory call creates a new EntityDef.
    /// </summary>
    public IReadOnlyList<EntityDef> All { get; } = new[]
    {
        Departments(), Employees(), Attendance(), Leave(), SalaryPayments()
    };

    /// <summary>
    /// Every field made here has Kind Info, and the intended kind is kept only as text in Hint; for
    /// example, Info("days", "Working days", FieldKind.Decimal) yields Kind Info with Hint
    /// "Decimal", and omitting kind gives Hint "Text".
    /// </summary>
    private static Field Info(string name, string label, FieldKind kind = FieldKind.Text)
        => new() { Name = name, Label = label, Kind = FieldKind.Info, Hint = kind.ToString() };

    /// <summary>Human choice text for an employee / department dropdown.</summary>
    private static string EmployeeChoice(JsonObject o)
        => Join(" - ", Text(o, "serialNumber"), Text(o, "name"));

    /// <summary>
    /// Display text for the department lookup on the employee form: the department's code and name
    /// joined with " - ".
    /// </summary>
    private static string DepartmentChoice(JsonObject o)
        => Join(" - ", Text(o, "code"), Text(o, "name"));

    // ---------- Departments ----------

    private static EntityDef Departments() => new()
    {
        Key = "departments",
        Title = "Department",
        Plural = "Departments",
        Icon = "organization",
        Module = "Human Resource",
        Route = "/human-resource/departments",
        Description = "Departments employees belong to.",
        Remote = new RemoteResource<DepartmentRequest, DepartmentDto>("departments", "D", a => a.Departments),
        Fields = new[]
        {
            Info("serialNumber", "Department No"),
            new Field { Name = "code", Label = "Code", Required = true, Hint = "e.g. SITE" },
            new Field { Name = "name", Label = "Name", Required = true, Hint = "e.g. Site Operations" },
            new Field { Name = "isActive", Label = "Active", Kind = FieldKind.Bool, DefaultText = "true" }
        },
        RowTitle = o => Text(o, "name"),
        RowSubtitle = o => Join(" · ", Text(o, "serialNumber"), Text(o, "code")),
        RowTrailing = o => Bool(o, "isActive") ? "" : "Inactive"
    };

    // ---------- Employees ----------

    private static EntityDef Employees() => new()
    {
        Key = "employees",
        Title = "Employee",
        Plural = "Employees",
        Icon = "employee",
        Module = "Human Resource",
        Route = "/human-resource/employees",
        Description = "Employees with department, pay and dates.",
        Remote = new RemoteResource<EmployeeRequest, EmployeeDto>("employees", "E", a => a.Employees),

        Enrich = (o, find) => o["departmentName"] =
            Int(o, "departmentId") is int id && find("departments", id) is JsonObject department ? Text(department, "name") : "",

        Fields = new[]
        {
            Info("serialNumber", "Employee Code"),
            new Field { Name = "name", Label = "Name", Required = true, Hint = "full name" },
            new Field
            {
                Name = "departmentId", Label = "Department", Kind = FieldKind.Lookup, LookupResource = "departments",
                LookupDisplay = DepartmentChoice, Nullable = true, Hint = "pick the department - or + to add one"
            },
            new Field { Name = "designation", Label = "Designation", Hint = "e.g. Site supervisor" },
            new Field { Name = "employmentType", Label = "Employment Type", Kind = FieldKind.Choice, Choices = HrChoices.EmploymentTypes, DefaultText = "RegularEmployee" },
            new Field { Name = "phone", Label = "Mobile", Kind = FieldKind.Phone, Hint = "mobile number" },
            new Field { Name = "email", Label = "Email", Kind = FieldKind.Email, Hint = "for letters and payslips" },
            new Field { Name = "joinedDate", Label = "Joined", Kind = FieldKind.Date },
            new Field { Name = "relievedDate", Label = "Relieved", Kind = FieldKind.Date, Nullable = true },
            new Field { Name = "payPeriod", Label = "Pay Period", Kind = FieldKind.Choice, Choices = HrChoices.PayPeriods, DefaultText = "Monthly" },
            new Field { Name = "payRate", Label = "Pay Rate (per month/day/week)", Kind = FieldKind.Money },
            new Field { Name = "isActive", Label = "Active", Kind = FieldKind.Bool, DefaultText = "true" },
            new Field { Name = "address", Label = "Address", Kind = FieldKind.Multiline, Hint = "street, town and PIN" }
        },
        RowTitle = o => Text(o, "name"),
        RowSubtitle = o => Join(" · ", Text(o, "serialNumber"), Text(o, "departmentName"), Text(o, "designation")),
        RowTrailing = o => Bool(o, "isActive") ? Money(o, "payRate") : "Inactive"
    };

    // ---------- Attendance ----------

    private static EntityDef Attendance() => new()
    {
        Key = "attendance",
        Title = "Attendance",
        Plural = "Attendance",
        Icon = "attendance",
        Module = "Human Resource",
        Route = "/human-resource/attendance",
        Description = "Present, absent or half day, per employee.",
        Remote = new RemoteResource<AttendanceRequest, AttendanceDto>("attendance", "AT", a => a.Attendance),
        Enrich = EnrichEmployeeName,

        Fields = new[]
        {
            Info("serialNumber", "Attendance No"),
            EmployeePicker(),
            new Field { Name = "date", Label = "Date", Kind = FieldKind.Date },
            new Field { Name = "status", Label = "Status", Kind = FieldKind.Choice, Choices = HrChoices.AttendanceStatuses, DefaultText = "Present" },
            new Field { Name = "hours", Label = "Hours (optional)", Kind = FieldKind.Decimal, Nullable = true },
            new Field
            {
                Name = "projectId", Label = "Project site (optional)", Kind = FieldKind.Lookup, Nullable = true,
                Hint = "project worked on",
                LoadItems = async (_, get) =>
                {
                    // Any failure in the request or in reading the result gives an empty item
                    // list, so the project field shows no choices instead of throwing out of
                    // LoadItems.
                    try
                    {
                        // A result that is not a JSON array, including null, is treated as an
                        // empty array.
                        var node = await get("api/v1/lookups/projects") as JsonArray ?? new JsonArray();
                        // Elements that are not JSON objects are skipped, and a missing id becomes
                        // 0; an item {"id":7,"serialNumber":"P-7","display":"Tower"} becomes
                        // LookupItem(7, "P-7", "Tower").
                        return node.OfType<JsonObject>().Select(i => new LookupItem(
                            Int(i, "id") ?? 0, Text(i, "serialNumber"), Text(i, "display"))).ToList();
                    }
                    catch { return Array.Empty<LookupItem>(); }
                }
            },
            new Field { Name = "note", Label = "Note", Hint = "optional" }
        },
        RowTitle = o => Text(o, "employeeName"),
        RowSubtitle = o => Join(" · ", Text(o, "serialNumber"), ShortDate(Date(o, "date"))),
        RowTrailing = o => ChoiceText(Text(o, "status"))
    };

    // ---------- Leave ----------

    private static EntityDef Leave() => new()
    {
        Key = "leave",
        PreviewPath = "api/v1/leave/preview",
        Title = "Leave",
        Plural = "Leave",
        Icon = "attendance",
        Module = "Human Resource",
        Route = "/human-resource/leave",
        Description = "Leave applied and approved; marks attendance.",
        Remote = new RemoteResource<LeaveRequestRequest, LeaveRequestDto>("leave", "LV", a => a.Leave),
        Enrich = EnrichEmployeeName,

        Fields = new[]
        {
            Info("serialNumber", "Leave No"),
            EmployeePicker(),
            new Field { Name = "leaveType", Label = "Leave type", Kind = FieldKind.Choice, Choices = HrChoices.LeaveTypes, DefaultText = "Casual" },
            new Field { Name = "fromDate", Label = "From", Kind = FieldKind.Date },
            new Field { Name = "toDate", Label = "To", Kind = FieldKind.Date },
            new Field { Name = "halfDay", Label = "Half day", Kind = FieldKind.Bool },
            Info("days", "Working days", FieldKind.Decimal),
            new Field { Name = "status", Label = "Status", Kind = FieldKind.Choice, Choices = HrChoices.LeaveStatuses, DefaultText = "Applied" },
            new Field { Name = "reason", Label = "Reason", Hint = "why - optional" },
            new Field { Name = "decisionNote", Label = "Decision note", Hint = "approved / rejected because ... - optional" }
        },
        RowTitle = o => Text(o, "employeeName"),
        RowSubtitle = o => Join(" · ", Text(o, "serialNumber"), ChoiceText(Text(o, "leaveType")),
            ShortDate(Date(o, "fromDate")) + " - " + ShortDate(Date(o, "toDate"))),
        RowTrailing = o => ChoiceText(Text(o, "status"))
    };

    // ---------- Salary payments ----------

    private static EntityDef SalaryPayments() => new()
    {
        Key = "salary-payments",
        Title = "Salary payment",
        Plural = "Salary Payments",
        Icon = "money_out",
        Module = "Human Resource",
        Route = "/human-resource/salary-payments",
        Description = "Salary paid and advances given.",
        Remote = new RemoteResource<SalaryPaymentRequest, SalaryPaymentDto>("salary-payments", "SP", a => a.SalaryPayments),
        Enrich = EnrichEmployeeName,

        Fields = new[]
        {
            Info("serialNumber", "Payment No"),
            EmployeePicker(),
            new Field { Name = "kind", Label = "Kind", Kind = FieldKind.Choice, Choices = HrChoices.SalaryKinds, DefaultText = "Salary" },
            new Field { Name = "periodStart", Label = "Period from", Kind = FieldKind.Date, DefaultText = "month-start" },
            new Field { Name = "periodEnd", Label = "Period to", Kind = FieldKind.Date, DefaultText = "month-end" },
            new Field { Name = "paidDate", Label = "Paid on", Kind = FieldKind.Date },
            new Field { Name = "amount", Label = "Amount", Kind = FieldKind.Money, Required = true },
            new Field { Name = "paymentMethod", Label = "Paid by", Kind = FieldKind.Choice, Choices = HrChoices.SalaryPaymentMethods, DefaultText = "Cashier" },
            new Field { Name = "reference", Label = "Reference", Hint = "cheque no, UTR or voucher no" },
            new Field { Name = "note", Label = "Note", Hint = "optional" }
        },
        RowTitle = o => Text(o, "employeeName"),
        RowSubtitle = o => Join(" · ", Text(o, "serialNumber"), ChoiceText(Text(o, "kind")), ShortDate(Date(o, "paidDate"))),
        RowTrailing = o => Money(o, "amount")
    };

    // ---------- shared employee picker ----------

    private static Field EmployeePicker() => new()
    {
        Name = "employeeId",
        Label = "Employee",
        Kind = FieldKind.Lookup,
        LookupResource = "employees",
        LookupDisplay = EmployeeChoice,
        Required = true,
        Hint = "pick the employee"
    };

    /// <summary>
    /// Shared by attendance, leave and salary payments, whose RowTitle reads the employeeName this
    /// writes. If employeeId is absent or find returns no employee, employeeName is set to an empty
    /// string, so any earlier value is replaced. For example, employeeId 12 whose employee record
    /// has name "Site Lead" gives employeeName "Site Lead".
    /// </summary>
    private static void EnrichEmployeeName(JsonObject o, Func<string, int, JsonObject?> find)
        => o["employeeName"] =
            Int(o, "employeeId") is int id && find("employees", id) is JsonObject employee ? Text(employee, "name") : "";
}
