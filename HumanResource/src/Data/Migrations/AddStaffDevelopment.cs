/*
 * Adds the database tables for a staff development workflow: reference lookups, milestones,
 * positions, trainees, plans, approvals, progress reports, committee work, promotions and related
 * records. Up creates each table after every table its foreign keys name. It then seeds one
 * NumberSequences row for each new table that has a SerialNumber column, and finally builds the
 * indexes. Down drops dependents before the tables they point at, then deletes only the sequence
 * rows Up inserted. Employees, Departments and NumberSequences are referenced but not created
 * here, so they must exist before Up runs, and Down leaves them in place.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

namespace HumanResource.Data.Migrations
{
    /// <inheritdoc />
    public partial class AddStaffDevelopment : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // CommitteeMeetings has no foreign keys of its own, so it can come first;
            // CommitteeActions, ProgressReports and CommitteeCases later point at it. MeetingDate,
            // FromTime and ToTime are separate nullable columns, so a row may hold times with no
            // date. TimeSpan and DateTime values are stored as TEXT. AttendeeIds is free text of
            // up to 500 characters, so no foreign key checks the ids written into it.
            migrationBuilder.CreateTable(
                name: "CommitteeMeetings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    MeetingDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    FromTime = table.Column<TimeSpan>(type: "TEXT", nullable: true),
                    ToTime = table.Column<TimeSpan>(type: "TEXT", nullable: true),
                    Venue = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    AttendeeIds = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    NextMeetingDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    // With the Sqlite:Autoincrement annotation on Id, this key becomes INTEGER
                    // PRIMARY KEY AUTOINCREMENT in SQLite. Ids therefore only grow, and the id of
                    // a deleted row is not handed out again. Every table in this migration uses
                    // the same pattern.
                    table.PrimaryKey("PK_CommitteeMeetings", x => x.Id);
                });

            // Delegations links two employees over an optional date range. SerialNumber and
            // CreatedUtc are NOT NULL with no default value, and SerialNumber gets a unique index
            // further down. Any insert, including raw SQL, must therefore supply both, with a
            // SerialNumber not already used in this table. The Updated and By audit columns may
            // stay null. DateFrom and DateTo are independent nullable columns, and the schema
            // places no order on them.
            migrationBuilder.CreateTable(
                name: "Delegations",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    FromEmployeeId = table.Column<int>(type: "INTEGER", nullable: false),
                    ToEmployeeId = table.Column<int>(type: "INTEGER", nullable: false),
                    DateFrom = table.Column<DateTime>(type: "TEXT", nullable: true),
                    DateTo = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    // The primary key is the only constraint that covers Id, and the two foreign
                    // keys below carry the whole link to employees.
                    table.PrimaryKey("PK_Delegations", x => x.Id);
                    // Restrict means an employee on the giving side of any delegation cannot be
                    // deleted until those delegations are removed. Deleting the delegation itself
                    // is allowed, and its DelegationLines go with it through the cascade declared
                    // on that table.
                    table.ForeignKey(
                        name: "FK_Delegations_Employees_FromEmployeeId",
                        column: x => x.FromEmployeeId,
                        principalTable: "Employees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // This is the second foreign key into the same Employees table, and the
                    // distinct constraint names keep the two roles apart. Restrict applies to the
                    // receiving employee as well, so an employee on either side blocks their own
                    // deletion.
                    table.ForeignKey(
                        name: "FK_Delegations_Employees_ToEmployeeId",
                        column: x => x.ToEmployeeId,
                        principalTable: "Employees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // DevelopmentLookups holds several lists of reference values in one table, told apart
            // by the integer Kind. Positions, Trainees, CommitteeActions, Qualifications,
            // Promotions and ReviewMeetings point their category-style columns here. Those foreign
            // keys only prove that a lookup row with that Id exists, not that its Kind suits the
            // column. IsActive is a required flag with no default.
            migrationBuilder.CreateTable(
                name: "DevelopmentLookups",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Kind = table.Column<int>(type: "INTEGER", nullable: false),
                    Code = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 120, nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    // Because every lookup-style column in the later tables targets this one key,
                    // a lookup row stays in place as long as any of them holds its Id.
                    table.PrimaryKey("PK_DevelopmentLookups", x => x.Id);
                });

            // DevelopmentRoles keeps one row per employee, as the unique index on EmployeeId
            // enforces further down. Each role is a separate boolean, so one employee can hold
            // several roles at once. In SQLite the booleans are INTEGER columns holding 0 or 1.
            // None of them has a default, so a raw insert must set every flag plus IsActive.
            migrationBuilder.CreateTable(
                name: "DevelopmentRoles",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    EmployeeId = table.Column<int>(type: "INTEGER", nullable: false),
                    IsSupervisor = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsCoach = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsFocalPoint = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsCommitteeMember = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsLdOfficer = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsHrDevelopment = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsHrAdmin = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsGroupManager = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    // The surrogate Id is the key, even though EmployeeId is also unique. Other
                    // tables could therefore reference a role row by either column, though none
                    // here does.
                    table.PrimaryKey("PK_DevelopmentRoles", x => x.Id);
                    // Restrict keeps an employee who has a role row from being deleted until that
                    // row is removed.
                    table.ForeignKey(
                        name: "FK_DevelopmentRoles_Employees_EmployeeId",
                        column: x => x.EmployeeId,
                        principalTable: "Employees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Milestones is a standalone catalogue that PlanMilestones refers to. Years is
            // declared decimal(18,2). Under SQLite's type-affinity rules that name gives the
            // column NUMERIC affinity, and the database does not enforce the precision or round to
            // two places. Code is unique across the whole table through an index built later.
            migrationBuilder.CreateTable(
                name: "Milestones",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Code = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false),
                    Message = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    Years = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    Description = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    // Milestones carries no foreign keys, which is why it can be created before
                    // PlanMilestones and dropped only after it.
                    table.PrimaryKey("PK_Milestones", x => x.Id);
                });

            // Positions is created after DevelopmentLookups because DivisionId and JobGradeId
            // point there, and it refers to itself through ReportsToId. DirectorateId,
            // PositionTypeId, LocationId, GroupManagerId and FocalPointId get no foreign key, so
            // the database accepts any integer in them. PositionNo is required and, through a
            // later unique index, unique across every position.
            migrationBuilder.CreateTable(
                name: "Positions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DirectorateId = table.Column<int>(type: "INTEGER", nullable: true),
                    JobGradeId = table.Column<int>(type: "INTEGER", nullable: true),
                    PositionTypeId = table.Column<int>(type: "INTEGER", nullable: true),
                    DivisionId = table.Column<int>(type: "INTEGER", nullable: true),
                    LocationId = table.Column<int>(type: "INTEGER", nullable: true),
                    DepartmentId = table.Column<int>(type: "INTEGER", nullable: true),
                    PositionNo = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    Title = table.Column<string>(type: "TEXT", maxLength: 150, nullable: false),
                    GroupManagerId = table.Column<int>(type: "INTEGER", nullable: true),
                    FocalPointId = table.Column<int>(type: "INTEGER", nullable: true),
                    ReportsToId = table.Column<int>(type: "INTEGER", nullable: true),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    // The key here is also the target of the self-reference below, as well as of
                    // Trainees, Redesignations and Promotions.
                    table.PrimaryKey("PK_Positions", x => x.Id);
                    // Departments is not created in this migration, so it must already exist when
                    // Up runs. Restrict blocks deleting a department while any position names it.
                    // A position with no department simply leaves DepartmentId null.
                    table.ForeignKey(
                        name: "FK_Positions_Departments_DepartmentId",
                        column: x => x.DepartmentId,
                        principalTable: "Departments",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Restrict means a lookup row used as a division cannot be deleted while any
                    // position holds its Id.
                    table.ForeignKey(
                        name: "FK_Positions_DevelopmentLookups_DivisionId",
                        column: x => x.DivisionId,
                        principalTable: "DevelopmentLookups",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Grades follow the same rule through a separate constraint. One lookup row
                    // could be referenced through both DivisionId and JobGradeId, and each
                    // reference blocks its deletion on its own.
                    table.ForeignKey(
                        name: "FK_Positions_DevelopmentLookups_JobGradeId",
                        column: x => x.JobGradeId,
                        principalTable: "DevelopmentLookups",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // The self-reference builds the reporting chain. Each ReportsToId must name an
                    // existing position, and Restrict blocks deleting a position that others
                    // report to. The database checks only that the named row exists, not the shape
                    // of the chain. To remove a manager position, first clear or change
                    // ReportsToId on its reports.
                    table.ForeignKey(
                        name: "FK_Positions_Positions_ReportsToId",
                        column: x => x.ReportsToId,
                        principalTable: "Positions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Trainees is the table most later tables hang off, so it is created once Positions
            // and DevelopmentLookups exist. EmployeeId is required and unique through a later
            // index, so an employee has at most one trainee row. Of the many person columns, only
            // EmployeeId and SupervisorId are tied to Employees by a foreign key. CoachId,
            // LdOfficerId, HrDevelopmentId, HrAdminId, GroupManagerId and FocalPointId are stored
            // as plain integers.
            migrationBuilder.CreateTable(
                name: "Trainees",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    EmployeeId = table.Column<int>(type: "INTEGER", nullable: false),
                    TrackId = table.Column<int>(type: "INTEGER", nullable: true),
                    CurrentPositionId = table.Column<int>(type: "INTEGER", nullable: true),
                    TargetPositionId = table.Column<int>(type: "INTEGER", nullable: true),
                    SupervisorId = table.Column<int>(type: "INTEGER", nullable: true),
                    CoachId = table.Column<int>(type: "INTEGER", nullable: true),
                    LdOfficerId = table.Column<int>(type: "INTEGER", nullable: true),
                    HrDevelopmentId = table.Column<int>(type: "INTEGER", nullable: true),
                    HrAdminId = table.Column<int>(type: "INTEGER", nullable: true),
                    GroupManagerId = table.Column<int>(type: "INTEGER", nullable: true),
                    FocalPointId = table.Column<int>(type: "INTEGER", nullable: true),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    // Nine tables created further down reference this key, which is why Down drops
                    // Trainees only after all of them.
                    table.PrimaryKey("PK_Trainees", x => x.Id);
                    // TrackId is optional; when it is set, it must name an existing
                    // DevelopmentLookups row, and that row cannot be deleted while the trainee
                    // keeps it.
                    table.ForeignKey(
                        name: "FK_Trainees_DevelopmentLookups_TrackId",
                        column: x => x.TrackId,
                        principalTable: "DevelopmentLookups",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Restrict means an employee cannot be deleted while a trainee row exists for
                    // them.
                    table.ForeignKey(
                        name: "FK_Trainees_Employees_EmployeeId",
                        column: x => x.EmployeeId,
                        principalTable: "Employees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // SupervisorId is a separate optional link into Employees. The same employee
                    // can be the trainee on one row and the supervisor on others, and each link
                    // blocks their deletion.
                    table.ForeignKey(
                        name: "FK_Trainees_Employees_SupervisorId",
                        column: x => x.SupervisorId,
                        principalTable: "Employees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // CurrentPositionId and TargetPositionId both point at Positions, which is why
                    // Positions is created first. Either may be null, and nothing stops them
                    // naming the same position.
                    table.ForeignKey(
                        name: "FK_Trainees_Positions_CurrentPositionId",
                        column: x => x.CurrentPositionId,
                        principalTable: "Positions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // The target position link has its own constraint and index, so a position
                    // used only as a target still cannot be deleted while referenced.
                    table.ForeignKey(
                        name: "FK_Trainees_Positions_TargetPositionId",
                        column: x => x.TargetPositionId,
                        principalTable: "Positions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // CommitteeActions ties each action to a required meeting and a required trainee.
            // ActionById and StatusId point at DevelopmentLookups, and AssignedToId points at
            // Employees. Kind, IsClosed and FollowUp are required with no default, so a raw insert
            // must supply them. Description is required, unlike the optional Remarks.
            migrationBuilder.CreateTable(
                name: "CommitteeActions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CommitteeMeetingId = table.Column<int>(type: "INTEGER", nullable: false),
                    TraineeId = table.Column<int>(type: "INTEGER", nullable: false),
                    Description = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: false),
                    Kind = table.Column<int>(type: "INTEGER", nullable: false),
                    ActionById = table.Column<int>(type: "INTEGER", nullable: true),
                    AssignedToId = table.Column<int>(type: "INTEGER", nullable: true),
                    DueDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    StatusId = table.Column<int>(type: "INTEGER", nullable: true),
                    Remarks = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    RemarkDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    IsClosed = table.Column<bool>(type: "INTEGER", nullable: false),
                    FollowUp = table.Column<bool>(type: "INTEGER", nullable: false),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    // Five foreign keys follow, and each has a matching index created after the
                    // seed data.
                    table.PrimaryKey("PK_CommitteeActions", x => x.Id);
                    // Restrict here differs from the cascade that CommitteeCases uses. Take a
                    // meeting with two cases and one action: deleting it fails until the action is
                    // removed, after which the delete succeeds and takes the two cases along.
                    table.ForeignKey(
                        name: "FK_CommitteeActions_CommitteeMeetings_CommitteeMeetingId",
                        column: x => x.CommitteeMeetingId,
                        principalTable: "CommitteeMeetings",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // ActionById and StatusId reference the lookup table through separate
                    // constraints, so a lookup row used by either column cannot be deleted.
                    table.ForeignKey(
                        name: "FK_CommitteeActions_DevelopmentLookups_ActionById",
                        column: x => x.ActionById,
                        principalTable: "DevelopmentLookups",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_CommitteeActions_DevelopmentLookups_StatusId",
                        column: x => x.StatusId,
                        principalTable: "DevelopmentLookups",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // AssignedToId is optional; when set, that employee cannot be deleted until
                    // the action is reassigned or removed.
                    table.ForeignKey(
                        name: "FK_CommitteeActions_Employees_AssignedToId",
                        column: x => x.AssignedToId,
                        principalTable: "Employees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // A trainee with any committee action cannot be deleted, whatever the state of
                    // IsClosed.
                    table.ForeignKey(
                        name: "FK_CommitteeActions_Trainees_TraineeId",
                        column: x => x.TraineeId,
                        principalTable: "Trainees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // DelegationLines is a join table that ties a delegation to each trainee it covers. It
            // has no SerialNumber or audit columns, which is why Up seeds no NumberSequences key
            // for it. No unique index covers the pair of DelegationId and TraineeId, so the same
            // trainee can appear twice in one delegation.
            migrationBuilder.CreateTable(
                name: "DelegationLines",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DelegationId = table.Column<int>(type: "INTEGER", nullable: false),
                    TraineeId = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // A surrogate Id is the key rather than the pair of columns, which is what
                    // allows repeated pairs.
                    table.PrimaryKey("PK_DelegationLines", x => x.Id);
                    // Cascade means deleting a delegation also deletes its lines. A delegation
                    // with three lines goes in one delete and leaves no orphan rows.
                    table.ForeignKey(
                        name: "FK_DelegationLines_Delegations_DelegationId",
                        column: x => x.DelegationId,
                        principalTable: "Delegations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Restrict means a trainee named on any line cannot be deleted, even though
                    // the line itself would vanish if its delegation were deleted first.
                    table.ForeignKey(
                        name: "FK_DelegationLines_Trainees_TraineeId",
                        column: x => x.TraineeId,
                        principalTable: "Trainees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // DevelopmentPlans holds plans per trainee. The TraineeId index is not unique, so one
            // trainee can have several plans, active or not. PlanType is a required integer and
            // ApprovalStep a nullable one, and the schema places no range on either. ClosedOn and
            // ClosedReason are independent nullable columns, and RedesignationRequired is a
            // required flag with no default.
            migrationBuilder.CreateTable(
                name: "DevelopmentPlans",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    TraineeId = table.Column<int>(type: "INTEGER", nullable: false),
                    PlanType = table.Column<int>(type: "INTEGER", nullable: false),
                    StartDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    FinishDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    NoticeDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    RedesignationRequired = table.Column<bool>(type: "INTEGER", nullable: false),
                    ClosedOn = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ClosedReason = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    ApprovalStep = table.Column<int>(type: "INTEGER", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    // Plans are the parent for PlanApprovals, PlanMilestones and ProgressReports,
                    // and an optional parent for Promotions.
                    table.PrimaryKey("PK_DevelopmentPlans", x => x.Id);
                    // Restrict means a trainee cannot be deleted while any plan exists for them.
                    // Plans have mixed rules of their own: their PlanMilestones cascade, but
                    // PlanApprovals, ProgressReports and Promotions block the delete.
                    table.ForeignKey(
                        name: "FK_DevelopmentPlans_Trainees_TraineeId",
                        column: x => x.TraineeId,
                        principalTable: "Trainees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Internships is a per-trainee record with a required Organisation. Status is a
            // required integer with no lookup behind it, so the database accepts any value.
            migrationBuilder.CreateTable(
                name: "Internships",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    TraineeId = table.Column<int>(type: "INTEGER", nullable: false),
                    Organisation = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Area = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    StartDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    EndDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    // Internships has no child tables, so deleting a row here is never blocked by
                    // another table.
                    table.PrimaryKey("PK_Internships", x => x.Id);
                    // Restrict means a trainee with any internship cannot be deleted until those
                    // rows are removed.
                    table.ForeignKey(
                        name: "FK_Internships_Trainees_TraineeId",
                        column: x => x.TraineeId,
                        principalTable: "Trainees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // In Qualifications, QualificationTypeId is optional and points at DevelopmentLookups,
            // while Status remains an unchecked integer. Title is required and Institute optional.
            migrationBuilder.CreateTable(
                name: "Qualifications",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    TraineeId = table.Column<int>(type: "INTEGER", nullable: false),
                    QualificationTypeId = table.Column<int>(type: "INTEGER", nullable: true),
                    Title = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Institute = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    StartDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    EndDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    // Like Internships, Qualifications has no child tables.
                    table.PrimaryKey("PK_Qualifications", x => x.Id);
                    // A lookup row used as a qualification type cannot be deleted while any
                    // qualification holds its Id.
                    table.ForeignKey(
                        name: "FK_Qualifications_DevelopmentLookups_QualificationTypeId",
                        column: x => x.QualificationTypeId,
                        principalTable: "DevelopmentLookups",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Restrict means a trainee with qualifications cannot be deleted until those
                    // rows are removed.
                    table.ForeignKey(
                        name: "FK_Qualifications_Trainees_TraineeId",
                        column: x => x.TraineeId,
                        principalTable: "Trainees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Of the New columns in Redesignations, only NewCurrentPositionId has a foreign key.
            // NewTargetPositionId, NewDepartmentId, NewSupervisorId, NewTrackId and MemoTypeId are
            // stored as plain integers. PreviousValues is free text of up to 2000 characters, and
            // Applied is a required flag with no default, so inserts must set it.
            migrationBuilder.CreateTable(
                name: "Redesignations",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    TraineeId = table.Column<int>(type: "INTEGER", nullable: false),
                    MemoTypeId = table.Column<int>(type: "INTEGER", nullable: true),
                    MemoRef = table.Column<string>(type: "TEXT", maxLength: 60, nullable: true),
                    MemoDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    EffectiveDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    NewCurrentPositionId = table.Column<int>(type: "INTEGER", nullable: true),
                    NewTargetPositionId = table.Column<int>(type: "INTEGER", nullable: true),
                    NewDepartmentId = table.Column<int>(type: "INTEGER", nullable: true),
                    NewSupervisorId = table.Column<int>(type: "INTEGER", nullable: true),
                    NewTrackId = table.Column<int>(type: "INTEGER", nullable: true),
                    PreviousValues = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    Applied = table.Column<bool>(type: "INTEGER", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    // No other table references Redesignations, so its rows can be deleted freely.
                    table.PrimaryKey("PK_Redesignations", x => x.Id);
                    // A position named as a new current position cannot be deleted while the
                    // redesignation row remains.
                    table.ForeignKey(
                        name: "FK_Redesignations_Positions_NewCurrentPositionId",
                        column: x => x.NewCurrentPositionId,
                        principalTable: "Positions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Restrict means a trainee with redesignations cannot be deleted until those
                    // rows are removed.
                    table.ForeignKey(
                        name: "FK_Redesignations_Trainees_TraineeId",
                        column: x => x.TraineeId,
                        principalTable: "Trainees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // PlanApprovals records the steps of a plan's approval. Step is required, but no
            // unique index covers DevelopmentPlanId and Step together, so the same step can be
            // recorded twice for one plan. Escalation1On and Escalation2On are two fixed date
            // columns beside SentOn and ReceivedOn.
            migrationBuilder.CreateTable(
                name: "PlanApprovals",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DevelopmentPlanId = table.Column<int>(type: "INTEGER", nullable: false),
                    Step = table.Column<int>(type: "INTEGER", nullable: false),
                    StepDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    SentOn = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ReceivedOn = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Escalation1On = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Escalation2On = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Comments = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    // This table has a single foreign key, so it is created only once
                    // DevelopmentPlans exists.
                    table.PrimaryKey("PK_PlanApprovals", x => x.Id);
                    // Restrict means a plan with any approval rows cannot be deleted; the
                    // approvals have to be removed first.
                    table.ForeignKey(
                        name: "FK_PlanApprovals_DevelopmentPlans_DevelopmentPlanId",
                        column: x => x.DevelopmentPlanId,
                        principalTable: "DevelopmentPlans",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // PlanMilestones are child rows of a plan, with no SerialNumber or audit columns.
            // TargetPercent and AchievedPercent are decimal(18,2), and no check constraint is
            // declared, so values outside 0 to 100 are accepted. Sequence is required but not
            // unique per plan.
            migrationBuilder.CreateTable(
                name: "PlanMilestones",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DevelopmentPlanId = table.Column<int>(type: "INTEGER", nullable: false),
                    Sequence = table.Column<int>(type: "INTEGER", nullable: false),
                    MilestoneId = table.Column<int>(type: "INTEGER", nullable: false),
                    TargetPercent = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    AchievedPercent = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    IsComplete = table.Column<bool>(type: "INTEGER", nullable: false),
                    StartDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    EndDate = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // No table references PlanMilestones, so nothing blocks deleting its rows.
                    table.PrimaryKey("PK_PlanMilestones", x => x.Id);
                    // Cascade means deleting a plan removes its milestones. For example, a plan
                    // with four milestones and nothing else attached deletes cleanly and takes all
                    // four rows with it.
                    table.ForeignKey(
                        name: "FK_PlanMilestones_DevelopmentPlans_DevelopmentPlanId",
                        column: x => x.DevelopmentPlanId,
                        principalTable: "DevelopmentPlans",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Restrict means a catalogue milestone used by any plan cannot be deleted,
                    // even though the plan side cascades.
                    table.ForeignKey(
                        name: "FK_PlanMilestones_Milestones_MilestoneId",
                        column: x => x.MilestoneId,
                        principalTable: "Milestones",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // ProgressReports holds numbered reports per plan, and the pair of DevelopmentPlanId
            // and ReportNo is unique. Plan 7 may have reports 1 and 2 while plan 8 also has a
            // report 1, but a second report 1 for plan 7 fails. TraineeId has its own foreign key,
            // and the database does not check that it matches the plan's trainee. Rating, BeStage,
            // BeCount and SurveillanceCount are required integers with no default.
            migrationBuilder.CreateTable(
                name: "ProgressReports",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DevelopmentPlanId = table.Column<int>(type: "INTEGER", nullable: false),
                    TraineeId = table.Column<int>(type: "INTEGER", nullable: false),
                    ReportNo = table.Column<int>(type: "INTEGER", nullable: false),
                    PeriodStart = table.Column<DateTime>(type: "TEXT", nullable: true),
                    DueDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    SentOn = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ReceivedOn = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CompletedOn = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Rating = table.Column<int>(type: "INTEGER", nullable: false),
                    AchievedPercent = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
                    SupervisorComments = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    DepartmentComments = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    HrComments = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    MeetingRequired = table.Column<bool>(type: "INTEGER", nullable: false),
                    PromotionRequired = table.Column<bool>(type: "INTEGER", nullable: false),
                    Escalation1On = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Escalation2On = table.Column<DateTime>(type: "TEXT", nullable: true),
                    BeStage = table.Column<int>(type: "INTEGER", nullable: false),
                    BeCount = table.Column<int>(type: "INTEGER", nullable: false),
                    SurveillanceCount = table.Column<int>(type: "INTEGER", nullable: false),
                    CommitteeMeetingId = table.Column<int>(type: "INTEGER", nullable: true),
                    IsPromoted = table.Column<bool>(type: "INTEGER", nullable: false),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    // Reports are referenced by CommitteeCases, Promotions and ReviewMeetings, so
                    // all three are created after this table.
                    table.PrimaryKey("PK_ProgressReports", x => x.Id);
                    // CommitteeMeetingId is optional. A report linked to a meeting blocks deleting
                    // that meeting, because this is Restrict rather than Cascade.
                    table.ForeignKey(
                        name: "FK_ProgressReports_CommitteeMeetings_CommitteeMeetingId",
                        column: x => x.CommitteeMeetingId,
                        principalTable: "CommitteeMeetings",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // This Restrict is one reason a plan that has reports cannot be deleted, even
                    // though its milestones would cascade.
                    table.ForeignKey(
                        name: "FK_ProgressReports_DevelopmentPlans_DevelopmentPlanId",
                        column: x => x.DevelopmentPlanId,
                        principalTable: "DevelopmentPlans",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Restrict means a trainee with reports cannot be deleted until the reports
                    // are removed.
                    table.ForeignKey(
                        name: "FK_ProgressReports_Trainees_TraineeId",
                        column: x => x.TraineeId,
                        principalTable: "Trainees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // CommitteeCases is built after ProgressReports because each case requires one. Like
            // DelegationLines and PlanMilestones, it has no SerialNumber or audit columns. Stage
            // and BeCount are required integers, and BeCount here is stored independently of the
            // report's own BeCount column.
            migrationBuilder.CreateTable(
                name: "CommitteeCases",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CommitteeMeetingId = table.Column<int>(type: "INTEGER", nullable: false),
                    ProgressReportId = table.Column<int>(type: "INTEGER", nullable: false),
                    TraineeId = table.Column<int>(type: "INTEGER", nullable: false),
                    Stage = table.Column<int>(type: "INTEGER", nullable: false),
                    BeCount = table.Column<int>(type: "INTEGER", nullable: false),
                    Outcome = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true)
                },
                constraints: table =>
                {
                    // No table references CommitteeCases, so its rows can be removed directly or
                    // through the meeting cascade.
                    table.PrimaryKey("PK_CommitteeCases", x => x.Id);
                    // Cascade means deleting a meeting removes its cases, but only when no
                    // CommitteeAction or ProgressReport still points at that meeting, since those
                    // use Restrict.
                    table.ForeignKey(
                        name: "FK_CommitteeCases_CommitteeMeetings_CommitteeMeetingId",
                        column: x => x.CommitteeMeetingId,
                        principalTable: "CommitteeMeetings",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Restrict means a report that has a case cannot be deleted. Deleting the
                    // case, or its meeting, first clears the way.
                    table.ForeignKey(
                        name: "FK_CommitteeCases_ProgressReports_ProgressReportId",
                        column: x => x.ProgressReportId,
                        principalTable: "ProgressReports",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Restrict means a trainee with any case cannot be deleted.
                    table.ForeignKey(
                        name: "FK_CommitteeCases_Trainees_TraineeId",
                        column: x => x.TraineeId,
                        principalTable: "Trainees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // In Promotions, DevelopmentPlanId and ProgressReportId are optional links, so a
            // promotion can exist without a plan or a report. The proposed position and proposed
            // grade carry foreign keys, while CurrentPositionId and CurrentGradeId do not. Kind
            // and Status are required integers, with StatusDate optional.
            migrationBuilder.CreateTable(
                name: "Promotions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    TraineeId = table.Column<int>(type: "INTEGER", nullable: false),
                    DevelopmentPlanId = table.Column<int>(type: "INTEGER", nullable: true),
                    ProgressReportId = table.Column<int>(type: "INTEGER", nullable: true),
                    Kind = table.Column<int>(type: "INTEGER", nullable: false),
                    CurrentPositionId = table.Column<int>(type: "INTEGER", nullable: true),
                    ProposedPositionId = table.Column<int>(type: "INTEGER", nullable: true),
                    CurrentGradeId = table.Column<int>(type: "INTEGER", nullable: true),
                    ProposedGradeId = table.Column<int>(type: "INTEGER", nullable: true),
                    Justification = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    Recommendation = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    Endorsement = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    StatusDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    // Promotions has five foreign keys, each with its own index later, and no
                    // table references promotions in turn.
                    table.PrimaryKey("PK_Promotions", x => x.Id);
                    // ProposedGradeId points at DevelopmentLookups, the same table that
                    // Positions.JobGradeId uses, and it blocks deleting that lookup row.
                    table.ForeignKey(
                        name: "FK_Promotions_DevelopmentLookups_ProposedGradeId",
                        column: x => x.ProposedGradeId,
                        principalTable: "DevelopmentLookups",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Restrict here adds to the list of rows that keep a plan from being deleted.
                    table.ForeignKey(
                        name: "FK_Promotions_DevelopmentPlans_DevelopmentPlanId",
                        column: x => x.DevelopmentPlanId,
                        principalTable: "DevelopmentPlans",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // A position named as a proposed position cannot be deleted while the
                    // promotion remains.
                    table.ForeignKey(
                        name: "FK_Promotions_Positions_ProposedPositionId",
                        column: x => x.ProposedPositionId,
                        principalTable: "Positions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // An optional link; when it is set, the report cannot be deleted before the
                    // promotion.
                    table.ForeignKey(
                        name: "FK_Promotions_ProgressReports_ProgressReportId",
                        column: x => x.ProgressReportId,
                        principalTable: "ProgressReports",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Restrict means a trainee with promotions cannot be deleted.
                    table.ForeignKey(
                        name: "FK_Promotions_Trainees_TraineeId",
                        column: x => x.TraineeId,
                        principalTable: "Trainees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // In ReviewMeetings, ProgressReportId and CategoryId carry foreign keys, but
            // DevelopmentPlanId has neither a foreign key nor an index. Held is a required flag
            // with no default. The four long text columns are each up to 2000 characters.
            migrationBuilder.CreateTable(
                name: "ReviewMeetings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    TraineeId = table.Column<int>(type: "INTEGER", nullable: false),
                    DevelopmentPlanId = table.Column<int>(type: "INTEGER", nullable: true),
                    ProgressReportId = table.Column<int>(type: "INTEGER", nullable: true),
                    CategoryId = table.Column<int>(type: "INTEGER", nullable: true),
                    MeetingDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ReviewDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Held = table.Column<bool>(type: "INTEGER", nullable: false),
                    Agenda = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    CoachAssessment = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    Expectation = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    Notes = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    // ReviewMeetings is the last table created, and nothing references it, which
                    // is why Down can drop it among the first group.
                    table.PrimaryKey("PK_ReviewMeetings", x => x.Id);
                    // CategoryId, when set, blocks deleting the lookup row it names.
                    table.ForeignKey(
                        name: "FK_ReviewMeetings_DevelopmentLookups_CategoryId",
                        column: x => x.CategoryId,
                        principalTable: "DevelopmentLookups",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // A report with review meetings cannot be deleted until they are removed or
                    // unlinked.
                    table.ForeignKey(
                        name: "FK_ReviewMeetings_ProgressReports_ProgressReportId",
                        column: x => x.ProgressReportId,
                        principalTable: "ProgressReports",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Restrict means a trainee with review meetings cannot be deleted.
                    table.ForeignKey(
                        name: "FK_ReviewMeetings_Trainees_TraineeId",
                        column: x => x.TraineeId,
                        principalTable: "Trainees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Seeds sixteen NumberSequences rows, one for each table above that has a SerialNumber
            // column. CommitteeCases, DelegationLines and PlanMilestones have no such column and
            // get no key. Every row starts at NextValue 1. Some keys use short forms, such as
            // DevLookup, DevPlan and DevRole, instead of the table name, and Down must delete
            // exactly these strings.
            migrationBuilder.InsertData(
                table: "NumberSequences",
                columns: new[] { "Key", "NextValue" },
                values: new object[,]
                {
                    { "CommitteeAction", 1 },
                    { "CommitteeMeeting", 1 },
                    { "Delegation", 1 },
                    { "DevLookup", 1 },
                    { "DevPlan", 1 },
                    { "DevRole", 1 },
                    { "Internship", 1 },
                    { "Milestone", 1 },
                    { "PlanApproval", 1 },
                    { "Position", 1 },
                    { "ProgressReport", 1 },
                    { "Promotion", 1 },
                    { "Qualification", 1 },
                    { "Redesignation", 1 },
                    { "ReviewMeeting", 1 },
                    { "Trainee", 1 }
                });

            // Each foreign-key column gets a plain, non-unique index. The index lets SQLite find
            // child rows quickly when it checks a Restrict or Cascade rule on a parent delete, and
            // it speeds joins from child to parent.
            migrationBuilder.CreateIndex(
                name: "IX_CommitteeActions_ActionById",
                table: "CommitteeActions",
                column: "ActionById");

            // AssignedToId is nullable, and rows with null simply sit in the index without
            // matching any employee.
            migrationBuilder.CreateIndex(
                name: "IX_CommitteeActions_AssignedToId",
                table: "CommitteeActions",
                column: "AssignedToId");

            // This index backs the Restrict check that runs whenever a committee meeting is
            // deleted.
            migrationBuilder.CreateIndex(
                name: "IX_CommitteeActions_CommitteeMeetingId",
                table: "CommitteeActions",
                column: "CommitteeMeetingId");

            // A unique SerialNumber index. The same pattern repeats for every table with a
            // SerialNumber, so two rows in one table can never share a value, while the same value
            // in two different tables is allowed.
            migrationBuilder.CreateIndex(
                name: "IX_CommitteeActions_SerialNumber",
                table: "CommitteeActions",
                column: "SerialNumber",
                unique: true);

            // The status and ActionById lookups are indexed separately because they are separate
            // constraints.
            migrationBuilder.CreateIndex(
                name: "IX_CommitteeActions_StatusId",
                table: "CommitteeActions",
                column: "StatusId");

            // This index serves both the trainee Restrict check and lookups of a trainee's
            // actions.
            migrationBuilder.CreateIndex(
                name: "IX_CommitteeActions_TraineeId",
                table: "CommitteeActions",
                column: "TraineeId");

            // This index is used when a meeting delete cascades into its cases.
            migrationBuilder.CreateIndex(
                name: "IX_CommitteeCases_CommitteeMeetingId",
                table: "CommitteeCases",
                column: "CommitteeMeetingId");

            // This index backs the Restrict check that runs when a progress report is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_CommitteeCases_ProgressReportId",
                table: "CommitteeCases",
                column: "ProgressReportId");

            // This index lists a trainee's cases and backs the trainee Restrict check.
            migrationBuilder.CreateIndex(
                name: "IX_CommitteeCases_TraineeId",
                table: "CommitteeCases",
                column: "TraineeId");

            // Meeting serial numbers are unique within CommitteeMeetings.
            migrationBuilder.CreateIndex(
                name: "IX_CommitteeMeetings_SerialNumber",
                table: "CommitteeMeetings",
                column: "SerialNumber",
                unique: true);

            // This index is used by the cascade from Delegations, which finds every line of a
            // deleted delegation.
            migrationBuilder.CreateIndex(
                name: "IX_DelegationLines_DelegationId",
                table: "DelegationLines",
                column: "DelegationId");

            // There is no composite unique index alongside this one, so duplicate delegation and
            // trainee pairs remain possible.
            migrationBuilder.CreateIndex(
                name: "IX_DelegationLines_TraineeId",
                table: "DelegationLines",
                column: "TraineeId");

            // One index for each side of a delegation lets both employee Restrict checks avoid a
            // full scan.
            migrationBuilder.CreateIndex(
                name: "IX_Delegations_FromEmployeeId",
                table: "Delegations",
                column: "FromEmployeeId");

            // Delegation serial numbers are unique within Delegations.
            migrationBuilder.CreateIndex(
                name: "IX_Delegations_SerialNumber",
                table: "Delegations",
                column: "SerialNumber",
                unique: true);

            // The receiving side of a delegation gets its own index, matching the giving side.
            migrationBuilder.CreateIndex(
                name: "IX_Delegations_ToEmployeeId",
                table: "Delegations",
                column: "ToEmployeeId");

            // This is a composite unique index on Kind and Code. Two rows may share a Code under
            // different Kinds, but a repeated pair fails. Because Kind is the leading column, the
            // index also serves lookups by Kind alone, and swapping the column order would lose
            // that.
            migrationBuilder.CreateIndex(
                name: "IX_DevelopmentLookups_Kind_Code",
                table: "DevelopmentLookups",
                columns: new[] { "Kind", "Code" },
                unique: true);

            // Lookup serial numbers are unique within DevelopmentLookups, separately from the Kind
            // and Code rule.
            migrationBuilder.CreateIndex(
                name: "IX_DevelopmentLookups_SerialNumber",
                table: "DevelopmentLookups",
                column: "SerialNumber",
                unique: true);

            // Plan serial numbers are unique within DevelopmentPlans.
            migrationBuilder.CreateIndex(
                name: "IX_DevelopmentPlans_SerialNumber",
                table: "DevelopmentPlans",
                column: "SerialNumber",
                unique: true);

            // The index is not unique, so one trainee may own several plans.
            migrationBuilder.CreateIndex(
                name: "IX_DevelopmentPlans_TraineeId",
                table: "DevelopmentPlans",
                column: "TraineeId");

            // The index is unique on EmployeeId, which limits DevelopmentRoles to one row per
            // employee and also serves its foreign key.
            migrationBuilder.CreateIndex(
                name: "IX_DevelopmentRoles_EmployeeId",
                table: "DevelopmentRoles",
                column: "EmployeeId",
                unique: true);

            // Role serial numbers are unique within DevelopmentRoles.
            migrationBuilder.CreateIndex(
                name: "IX_DevelopmentRoles_SerialNumber",
                table: "DevelopmentRoles",
                column: "SerialNumber",
                unique: true);

            // Internship serial numbers are unique within Internships.
            migrationBuilder.CreateIndex(
                name: "IX_Internships_SerialNumber",
                table: "Internships",
                column: "SerialNumber",
                unique: true);

            // This index lists a trainee's internships and backs the trainee Restrict check.
            migrationBuilder.CreateIndex(
                name: "IX_Internships_TraineeId",
                table: "Internships",
                column: "TraineeId");

            // Milestone codes are unique across the whole table, unlike lookup codes, which are
            // unique only within their Kind.
            migrationBuilder.CreateIndex(
                name: "IX_Milestones_Code",
                table: "Milestones",
                column: "Code",
                unique: true);

            // Milestone serial numbers are unique, separate from the uniqueness of Code.
            migrationBuilder.CreateIndex(
                name: "IX_Milestones_SerialNumber",
                table: "Milestones",
                column: "SerialNumber",
                unique: true);

            // The index is non-unique, which matches the absence of any one-row-per-step rule.
            migrationBuilder.CreateIndex(
                name: "IX_PlanApprovals_DevelopmentPlanId",
                table: "PlanApprovals",
                column: "DevelopmentPlanId");

            // Approval serial numbers are unique within PlanApprovals.
            migrationBuilder.CreateIndex(
                name: "IX_PlanApprovals_SerialNumber",
                table: "PlanApprovals",
                column: "SerialNumber",
                unique: true);

            // This index is used by the cascade from DevelopmentPlans.
            migrationBuilder.CreateIndex(
                name: "IX_PlanMilestones_DevelopmentPlanId",
                table: "PlanMilestones",
                column: "DevelopmentPlanId");

            // This index backs the Restrict check that runs when a catalogue milestone is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_PlanMilestones_MilestoneId",
                table: "PlanMilestones",
                column: "MilestoneId");

            // This index backs the Restrict check that runs when a department is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_Positions_DepartmentId",
                table: "Positions",
                column: "DepartmentId");

            // Division and grade get separate indexes because each has its own foreign key.
            migrationBuilder.CreateIndex(
                name: "IX_Positions_DivisionId",
                table: "Positions",
                column: "DivisionId");

            // This index speeds finding positions by grade and checking grade deletions.
            migrationBuilder.CreateIndex(
                name: "IX_Positions_JobGradeId",
                table: "Positions",
                column: "JobGradeId");

            // PositionNo is unique across all positions, active or not, so the number of a retired
            // position cannot be reused while its row remains.
            migrationBuilder.CreateIndex(
                name: "IX_Positions_PositionNo",
                table: "Positions",
                column: "PositionNo",
                unique: true);

            // This index finds the positions that report to a given one, which the
            // self-referencing Restrict check needs.
            migrationBuilder.CreateIndex(
                name: "IX_Positions_ReportsToId",
                table: "Positions",
                column: "ReportsToId");

            // Position serial numbers are unique, separate from PositionNo.
            migrationBuilder.CreateIndex(
                name: "IX_Positions_SerialNumber",
                table: "Positions",
                column: "SerialNumber",
                unique: true);

            // CommitteeMeetingId is nullable, and only linked reports block a meeting delete.
            migrationBuilder.CreateIndex(
                name: "IX_ProgressReports_CommitteeMeetingId",
                table: "ProgressReports",
                column: "CommitteeMeetingId");

            // No separate index on DevelopmentPlanId exists for this table, because this composite
            // index leads with it. It covers both the foreign key and the rule of one ReportNo per
            // plan.
            migrationBuilder.CreateIndex(
                name: "IX_ProgressReports_DevelopmentPlanId_ReportNo",
                table: "ProgressReports",
                columns: new[] { "DevelopmentPlanId", "ReportNo" },
                unique: true);

            // Report serial numbers are unique within ProgressReports.
            migrationBuilder.CreateIndex(
                name: "IX_ProgressReports_SerialNumber",
                table: "ProgressReports",
                column: "SerialNumber",
                unique: true);

            // This index lists a trainee's reports and backs the trainee Restrict check.
            migrationBuilder.CreateIndex(
                name: "IX_ProgressReports_TraineeId",
                table: "ProgressReports",
                column: "TraineeId");

            // Each optional link from Promotions has its own index, including the nullable plan
            // link.
            migrationBuilder.CreateIndex(
                name: "IX_Promotions_DevelopmentPlanId",
                table: "Promotions",
                column: "DevelopmentPlanId");

            // This index backs the Restrict check that runs when a progress report is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_Promotions_ProgressReportId",
                table: "Promotions",
                column: "ProgressReportId");

            // Only the proposed grade is indexed, because only it has a foreign key;
            // CurrentGradeId has neither.
            migrationBuilder.CreateIndex(
                name: "IX_Promotions_ProposedGradeId",
                table: "Promotions",
                column: "ProposedGradeId");

            // Likewise, only ProposedPositionId has a foreign key and an index, not
            // CurrentPositionId.
            migrationBuilder.CreateIndex(
                name: "IX_Promotions_ProposedPositionId",
                table: "Promotions",
                column: "ProposedPositionId");

            // Promotion serial numbers are unique within Promotions.
            migrationBuilder.CreateIndex(
                name: "IX_Promotions_SerialNumber",
                table: "Promotions",
                column: "SerialNumber",
                unique: true);

            // This index lists a trainee's promotions and backs the trainee Restrict check.
            migrationBuilder.CreateIndex(
                name: "IX_Promotions_TraineeId",
                table: "Promotions",
                column: "TraineeId");

            // This index backs the Restrict check that runs when a lookup row used as a
            // qualification type is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_Qualifications_QualificationTypeId",
                table: "Qualifications",
                column: "QualificationTypeId");

            // Qualification serial numbers are unique within Qualifications.
            migrationBuilder.CreateIndex(
                name: "IX_Qualifications_SerialNumber",
                table: "Qualifications",
                column: "SerialNumber",
                unique: true);

            // This index lists a trainee's qualifications.
            migrationBuilder.CreateIndex(
                name: "IX_Qualifications_TraineeId",
                table: "Qualifications",
                column: "TraineeId");

            // Only NewCurrentPositionId is indexed among the New columns, matching its lone
            // foreign key.
            migrationBuilder.CreateIndex(
                name: "IX_Redesignations_NewCurrentPositionId",
                table: "Redesignations",
                column: "NewCurrentPositionId");

            // Redesignation serial numbers are unique within Redesignations.
            migrationBuilder.CreateIndex(
                name: "IX_Redesignations_SerialNumber",
                table: "Redesignations",
                column: "SerialNumber",
                unique: true);

            // This index lists a trainee's redesignations.
            migrationBuilder.CreateIndex(
                name: "IX_Redesignations_TraineeId",
                table: "Redesignations",
                column: "TraineeId");

            // This index backs the check that runs when a lookup row used as a review category is
            // deleted.
            migrationBuilder.CreateIndex(
                name: "IX_ReviewMeetings_CategoryId",
                table: "ReviewMeetings",
                column: "CategoryId");

            // This index backs the Restrict check that runs when a progress report is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_ReviewMeetings_ProgressReportId",
                table: "ReviewMeetings",
                column: "ProgressReportId");

            // Review meeting serial numbers are unique within ReviewMeetings.
            migrationBuilder.CreateIndex(
                name: "IX_ReviewMeetings_SerialNumber",
                table: "ReviewMeetings",
                column: "SerialNumber",
                unique: true);

            // This index lists a trainee's review meetings.
            migrationBuilder.CreateIndex(
                name: "IX_ReviewMeetings_TraineeId",
                table: "ReviewMeetings",
                column: "TraineeId");

            // Current and target positions are indexed separately, one for each foreign key.
            migrationBuilder.CreateIndex(
                name: "IX_Trainees_CurrentPositionId",
                table: "Trainees",
                column: "CurrentPositionId");

            // The index is unique on EmployeeId, so a second trainee row for the same employee is
            // rejected; it also serves the foreign key.
            migrationBuilder.CreateIndex(
                name: "IX_Trainees_EmployeeId",
                table: "Trainees",
                column: "EmployeeId",
                unique: true);

            // Trainee serial numbers are unique within Trainees.
            migrationBuilder.CreateIndex(
                name: "IX_Trainees_SerialNumber",
                table: "Trainees",
                column: "SerialNumber",
                unique: true);

            // Only SupervisorId among the trainee's person columns gets an index, because only it
            // has a foreign key besides EmployeeId.
            migrationBuilder.CreateIndex(
                name: "IX_Trainees_SupervisorId",
                table: "Trainees",
                column: "SupervisorId");

            // This index backs the Restrict check that runs when a position named as a target is
            // deleted.
            migrationBuilder.CreateIndex(
                name: "IX_Trainees_TargetPositionId",
                table: "Trainees",
                column: "TargetPositionId");

            // This is the last index, and Up ends here with every table, seed row and index in
            // place.
            migrationBuilder.CreateIndex(
                name: "IX_Trainees_TrackId",
                table: "Trainees",
                column: "TrackId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Tables are dropped children first. SQL Server refuses to drop a table that a foreign
            // key still references, so any table that points at one dropped below must stay above
            // it. A new table goes before everything it references.
            migrationBuilder.DropTable(
                name: "CommitteeActions");

            // Dropping a table discards every row in it, so running Down loses all data entered in
            // these tables; Employees and Departments keep theirs. CommitteeCases must go before
            // ProgressReports, CommitteeMeetings and Trainees, all of which it references.
            migrationBuilder.DropTable(
                name: "CommitteeCases");

            // DelegationLines must precede Delegations and Trainees.
            migrationBuilder.DropTable(
                name: "DelegationLines");

            // DevelopmentRoles references only Employees, which stays, so its place among these
            // drops is free.
            migrationBuilder.DropTable(
                name: "DevelopmentRoles");

            // Internships references only Trainees.
            migrationBuilder.DropTable(
                name: "Internships");

            // PlanApprovals must precede DevelopmentPlans.
            migrationBuilder.DropTable(
                name: "PlanApprovals");

            // PlanMilestones must precede both DevelopmentPlans and Milestones.
            migrationBuilder.DropTable(
                name: "PlanMilestones");

            // Promotions references ProgressReports, DevelopmentPlans, Positions,
            // DevelopmentLookups and Trainees, so it goes before all of them.
            migrationBuilder.DropTable(
                name: "Promotions");

            // Qualifications references DevelopmentLookups and Trainees, both dropped later.
            migrationBuilder.DropTable(
                name: "Qualifications");

            // Redesignations must precede Positions and Trainees.
            migrationBuilder.DropTable(
                name: "Redesignations");

            // ReviewMeetings must precede ProgressReports, and it also points at
            // DevelopmentLookups and Trainees.
            migrationBuilder.DropTable(
                name: "ReviewMeetings");

            // From here on come the tables that the ones above may reference. Their relative order
            // also follows dependency, so Positions and DevelopmentLookups go last.
            migrationBuilder.DropTable(
                name: "Delegations");

            // Milestones can go now that PlanMilestones, its only dependent, is dropped.
            migrationBuilder.DropTable(
                name: "Milestones");

            // ProgressReports can go once CommitteeCases, Promotions and ReviewMeetings are gone,
            // and it must go before CommitteeMeetings and DevelopmentPlans, which it references.
            migrationBuilder.DropTable(
                name: "ProgressReports");

            // CommitteeActions, CommitteeCases and ProgressReports, the only tables that pointed
            // at CommitteeMeetings, are already dropped.
            migrationBuilder.DropTable(
                name: "CommitteeMeetings");

            // PlanApprovals, PlanMilestones, ProgressReports and Promotions, every table that
            // referenced DevelopmentPlans, are gone by now.
            migrationBuilder.DropTable(
                name: "DevelopmentPlans");

            // Every table that referenced Trainees is gone at this point. Trainees still
            // references Positions, so it must come before that drop.
            migrationBuilder.DropTable(
                name: "Trainees");

            // The self-reference in Positions goes with the table, and Redesignations, Promotions
            // and Trainees are already dropped.
            migrationBuilder.DropTable(
                name: "Positions");

            // DevelopmentLookups is dropped last among the tables, so every table that may point
            // at it is already gone.
            migrationBuilder.DropTable(
                name: "DevelopmentLookups");

            // NumberSequences itself is kept, because it lies outside this change. Only the rows
            // this change seeded, one per document kind, are removed. Each DeleteData becomes a
            // plain DELETE by Key, so a missing row affects zero rows and raises no error. If Up
            // seeds a new key, add its matching delete here, or a later re-apply of Up would hit
            // the leftover row.
            migrationBuilder.DeleteData(
                table: "NumberSequences",
                keyColumn: "Key",
                keyValue: "CommitteeAction");

            // Each DeleteData removes one seed row together with whatever NextValue it has
            // reached. After Down and a fresh Up, the count restarts at 1.
            migrationBuilder.DeleteData(
                table: "NumberSequences",
                keyColumn: "Key",
                keyValue: "CommitteeMeeting");

            // Delegations is dropped above, so no remaining rows depend on this key.
            migrationBuilder.DeleteData(
                table: "NumberSequences",
                keyColumn: "Key",
                keyValue: "Delegation");

            // The string must match the short form Up seeded; a different spelling would delete
            // nothing and leave the DevLookup row behind.
            migrationBuilder.DeleteData(
                table: "NumberSequences",
                keyColumn: "Key",
                keyValue: "DevLookup");

            // DevPlan is another short form that must match the seed exactly.
            migrationBuilder.DeleteData(
                table: "NumberSequences",
                keyColumn: "Key",
                keyValue: "DevPlan");

            // DevRole is the last short form among the keys.
            migrationBuilder.DeleteData(
                table: "NumberSequences",
                keyColumn: "Key",
                keyValue: "DevRole");

            // Internship matches the seeded key exactly.
            migrationBuilder.DeleteData(
                table: "NumberSequences",
                keyColumn: "Key",
                keyValue: "Internship");

            // Milestone matches the seeded key exactly.
            migrationBuilder.DeleteData(
                table: "NumberSequences",
                keyColumn: "Key",
                keyValue: "Milestone");

            // PlanApproval matches the seeded key exactly.
            migrationBuilder.DeleteData(
                table: "NumberSequences",
                keyColumn: "Key",
                keyValue: "PlanApproval");

            // Position matches the seeded key exactly.
            migrationBuilder.DeleteData(
                table: "NumberSequences",
                keyColumn: "Key",
                keyValue: "Position");

            // ProgressReport matches the seeded key exactly.
            migrationBuilder.DeleteData(
                table: "NumberSequences",
                keyColumn: "Key",
                keyValue: "ProgressReport");

            // Promotion matches the seeded key exactly.
            migrationBuilder.DeleteData(
                table: "NumberSequences",
                keyColumn: "Key",
                keyValue: "Promotion");

            // Qualification matches the seeded key exactly.
            migrationBuilder.DeleteData(
                table: "NumberSequences",
                keyColumn: "Key",
                keyValue: "Qualification");

            // Redesignation matches the seeded key exactly.
            migrationBuilder.DeleteData(
                table: "NumberSequences",
                keyColumn: "Key",
                keyValue: "Redesignation");

            // ReviewMeeting matches the seeded key exactly.
            migrationBuilder.DeleteData(
                table: "NumberSequences",
                keyColumn: "Key",
                keyValue: "ReviewMeeting");

            // This is the sixteenth delete, one for each key in the InsertData of Up, so after it
            // no row seeded by this migration remains in NumberSequences.
            migrationBuilder.DeleteData(
                table: "NumberSequences",
                keyColumn: "Key",
                keyValue: "Trainee");
        }
    }
}
