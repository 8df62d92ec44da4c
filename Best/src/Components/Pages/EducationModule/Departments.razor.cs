/*
 * Fills in the department-specific hooks of the generic EduEntryPage: the "DP" serial prefix and
 * sequence key, validation before saving, search, list ordering, copying, change fingerprinting
 * and export columns. Before a save, the code and name are normalised and the database is checked
 * for another department that already uses the same code. Search matches the serial number, code
 * or name against a LIKE pattern built by LikePattern.
 */
#pragma warning disable 1591

namespace Best.Components.Pages.EducationModule
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Linq.Expressions;
	using System.Threading.Tasks;
	using Microsoft.AspNetCore.Components;
	using Microsoft.AspNetCore.Components.Forms;
	using Microsoft.AspNetCore.Components.Routing;
	using Microsoft.AspNetCore.Components.Web;
	using Microsoft.AspNetCore.Components.Web.Virtualization;
	using Microsoft.EntityFrameworkCore;
	using Microsoft.JSInterop;
	using Best;
	using Best.Core.Entry;
	using Best.Core.Components.Entry;
	using Education.Data;
	using Education.Models;

	public partial class Departments : EduEntryPage<EduDepartment>
	{
		private static readonly (string, string)[] ValidatedFields =
		[
			("Code", "#departmentCodeInput"),
			("Name", "#departmentNameInput")
		];

		protected override string SequenceKey => "EduDepartment";
		protected override string SerialPrefix => "DP";
		protected override string EntityLabel => "department";

		protected override string DisplayName(EduDepartment entity) => entity.Name;

		protected override async Task<bool> ValidateBeforeSaveAsync()
		{
			// Trims and upper-cases the code, so " hr " becomes "HR" and null becomes empty. The
			// duplicate check below then compares the normalised value.
			Entity.Code = Entity.Code?.Trim().ToUpperInvariant() ?? string.Empty;
			Entity.Name = Entity.Name?.Trim() ?? string.Empty;

			await using var context = await DbFactory.CreateDbContextAsync();
			// An empty code skips the uniqueness check. Excluding the department's own Id lets an
			// existing record be saved again with its unchanged code.
			if (Entity.Code.Length > 0 && await context.Departments.AnyAsync(d => d.Code == Entity.Code && d.Id != Entity.Id))
			{
				ShowError($"The code {Entity.Code} is already used by another department.");
				return false;
			}

			return true;
		}

		protected override IQueryable<EduDepartment> ApplySearch(IQueryable<EduDepartment> query, string text)
		{
			var pattern = LikePattern(text);
			return query.Where(d =>
				EF.Functions.Like(d.SerialNumber!, pattern) ||
				EF.Functions.Like(d.Code, pattern) ||
				EF.Functions.Like(d.Name, pattern));
		}

		protected override IQueryable<EduDepartment> Query(EducationDbContext context) =>
			context.Departments.OrderBy(d => d.Code);

		/// <summary>
		/// Builds a new instance field by field, so changes to the copy leave the source untouched.
		/// </summary>
		protected override EduDepartment Clone(EduDepartment s) => new()
		{
			Id = s.Id, SerialNumber = s.SerialNumber, CreatedUtc = s.CreatedUtc,
			CreatedBy = s.CreatedBy, UpdatedUtc = s.UpdatedUtc, UpdatedBy = s.UpdatedBy,
			Code = s.Code, Name = s.Name, IsActive = s.IsActive
		};

		/// <summary>
		/// Only Code, Name and IsActive are joined, giving for example "HR|Human Resources|True".
		/// Differences in audit or serial fields therefore do not change the fingerprint.
		/// </summary>
		protected override string Fingerprint(EduDepartment e) => string.Join('|', e.Code, e.Name, e.IsActive);

		protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
		[
			Col("Department No", e => e.SerialNumber),
			Col("Code", e => e.Code),
			Col("Name", e => e.Name),
			Col("Active", e => e.IsActive),
			Col("Created", e => e.CreatedLocal),
			Col("Updated", e => e.UpdatedLocal)
		];
	}
}

#pragma warning restore 1591
