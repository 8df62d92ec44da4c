/*
 * Department entry page built on HrEntryPage<Department>: it supplies the serial key, prefix and
 * label, trims and validates input, and blocks duplicate codes. It also copies edited fields onto
 * the tracked row, searches, orders newest first, and defines the clone, change fingerprint and
 * export columns.
 */
using System;
using HumanResource.Data;
using HumanResource.Models;
using HumanResource.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Best.Core.Entry;
using Best.Core.Components;
using Best.Core.Components.Pages;
using Best.Controls;
using DevExpress.Blazor;

namespace Best.Components.Pages.HumanResourceModule;

[Authorize(Policy = "PageAccess")]
public partial class Departments : HrEntryPage<Department>
{
    private static readonly (string Field, string ElementId)[] ValidatedFields =
    [
        ("Code", "#departmentCodeInput"),
        ("Name", "#departmentNameInput"),
    ];

    protected override string SequenceKey => "Department";
    protected override string SerialPrefix => "D";
    protected override string EntityLabel => "department";

    protected override string DisplayName(Department entity) => entity.Name;

    protected override async Task<bool> ValidateBeforeSaveAsync()
    {
        // Trimming happens first so the rule check and the duplicate lookup both see the stored
        // form; a null code or name becomes an empty string.
        base.Entity.Code = base.Entity.Code?.Trim() ?? string.Empty;
        base.Entity.Name = base.Entity.Name?.Trim() ?? string.Empty;

        // Any rule problems are joined into one message, and the save is refused before the
        // database is queried.
        var problems = DepartmentRules.Problems(base.Entity);
        if (problems is { Count: > 0 })
        {
            base.ShowError(string.Join(" ", problems));
            return false;
        }

        await using var context = await DbFactory.CreateDbContextAsync();
        // The entity's own Id is excluded, so re-saving an existing department with its unchanged
        // code passes.
        var codeUsed = await context.Departments
            .AnyAsync(d => d.Code == Entity.Code && d.Id != Entity.Id);
        if (codeUsed)
        {
            base.ShowError($"The code {Entity.Code} is already used by another department.");
            return false;
        }

        return true;
    }

    protected override async Task UpdateAsync(HumanResourceDbContext context, Department entity)
    {
        // FirstAsync throws if the row is gone. Only the editable and update-audit fields are
        // copied, so SerialNumber, CostCentreCode and the Created fields keep their stored values.
        var target = await context.Departments.FirstAsync(d => d.Id == entity.Id);
        target.Code = entity.Code;
        target.Name = entity.Name;
        target.IsActive = entity.IsActive;
        target.UpdatedUtc = entity.UpdatedUtc;
        target.UpdatedBy = entity.UpdatedBy;
    }

    protected override IQueryable<Department> ApplySearch(IQueryable<Department> query, string text)
    {
        var pattern = LikePattern(text);
        // A row matches when any of the three columns fits the pattern built by LikePattern.
        return query.Where(d => EF.Functions.Like(d.SerialNumber, pattern)
            || EF.Functions.Like(d.Code, pattern)
            || EF.Functions.Like(d.Name, pattern));
    }

    protected override IQueryable<Department> Query(HumanResourceDbContext context) =>
        context.Departments.OrderByDescending(d => d.CreatedUtc).ThenByDescending(d => d.Id);

    protected override Department Clone(Department source) => new()
    {
        Id = source.Id,
        SerialNumber = source.SerialNumber,
        Code = source.Code,
        Name = source.Name,
        IsActive = source.IsActive,
        CostCentreCode = source.CostCentreCode,
        CreatedUtc = source.CreatedUtc,
        CreatedBy = source.CreatedBy,
        UpdatedUtc = source.UpdatedUtc,
        UpdatedBy = source.UpdatedBy,
    };

    /// <summary>
    /// Only Code, Name and IsActive count: a record with code HR, name Payroll and active flag set
    /// gives HR|Payroll|True.
    /// </summary>
    protected override string Fingerprint(Department e) =>
        $"{e.Code}|{e.Name}|{e.IsActive}";

    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Department No", e => e.SerialNumber),
        Col("Code", e => e.Code),
        Col("Name", e => e.Name),
        Col("Active", e => e.IsActive),
        Col("Created", e => e.CreatedLocal),
        Col("Updated", e => e.UpdatedLocal),
    ];
}
