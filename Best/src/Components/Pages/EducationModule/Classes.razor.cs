using System.Linq.Expressions;
using Best.Core.Entry;
using DevExpress.Blazor;
using Education.Data;
using Education.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;

namespace Best.Components.Pages.EducationModule
{
    // A class (grade + stream) with its sections and its subject load. Choosing the next
    // class builds the promote-up chain.
    [Authorize(Policy = "PageAccess")]
    [Route("/education/classes")]
    public partial class Classes : EduEntryPage<SchoolClass>
    {
        /// <summary>
        /// Each entry pairs a field name with the CSS selector of its input.
        /// </summary>
        private static readonly (string, string)[] ValidatedFields =
        [
            ("Code", "#classCodeInput"),
            ("Name", "#classNameInput"),
            ("Level", "#classLevelInput"),
        ];

        private List<EduDepartment> departments = [];
        private List<SchoolClass> allClasses = [];
        private List<Room> rooms = [];
        private List<Subject> subjects = [];
        private List<Teacher> teachers = [];

        public Classes() { }

        protected override string SequenceKey => "EduClass";

        protected override string SerialPrefix => "CL";

        protected override string EntityLabel => "class";

        protected override string DisplayName(SchoolClass entity) => entity.Name;

        /// <summary>The school's departments the class may pick - the active ones, plus the class's own current department.</summary>
        private IEnumerable<EduDepartment> DepartmentChoices =>
            departments.Where(d => d.IsActive || d.Id == Entity.DepartmentId);

        /// <summary>The classes the students move on to - active ones, plus the class's own current choice.</summary>
        private IEnumerable<SchoolClass> NextClassChoices =>
            allClasses.Where(c => c.Id != Entity.Id && (c.IsActive || c.Id == Entity.NextClassId));

        /// <summary>The rooms a section may take - the active ones, plus the section's own current room.</summary>
        private IEnumerable<Room> RoomChoicesFor(Section section) =>
            rooms.Where(r => r.IsActive || r.Id == section.RoomId);

        /// <summary>The subjects a subject line may take - the active ones not already taken on this class, plus the line's own.</summary>
        private IEnumerable<Subject> SubjectChoicesFor(ClassSubject row) =>
            subjects.Where(s => s.Id == row.SubjectId || (s.IsActive && !Entity.Subjects.Any(other => !ReferenceEquals(other, row) && other.SubjectId == s.Id)));

        /// <summary>The subject line's main teacher - the active ones, plus the line's own current choice.</summary>
        private IEnumerable<Teacher> TeacherChoicesFor(ClassSubject row) =>
            teachers.Where(t => t.IsActive || t.Id == row.TeacherId);

        /// <summary>The class's sections by order, as one comma-separated line - "A, B".</summary>
        private static string SectionNames(SchoolClass item) =>
            string.Join(", ", item.Sections.OrderBy(s => s.SortOrder).ThenBy(s => s.Name).Select(s => s.Name));

        /// <summary>The next class's name, or null for a class that promotes nowhere.</summary>
        private string? NextClassName(SchoolClass item)
        {
            if (item.NextClassId is not { } id)
            {
                return null;
            }
            // A NextClassId that is not in the loaded list also yields null.
            return allClasses.FirstOrDefault(c => c.Id == id)?.Name;
        }

        protected override async Task OnLoadedAsync(EducationDbContext context)
        {
            departments = await context.Departments.AsNoTracking()
                .OrderBy(d => d.Code)
                .ToListAsync();
            // The classes are kept in the same Level then Code order as the grid, for the
            // next-class list and for name lookups.
            allClasses = await context.Classes.AsNoTracking()
                .OrderBy(c => c.Level)
                .ThenBy(c => c.Code)
                .ToListAsync();
            rooms = await context.Rooms.AsNoTracking()
                .OrderBy(r => r.Code)
                .ToListAsync();
            subjects = await context.Subjects.AsNoTracking()
                .OrderBy(s => s.Code)
                .ToListAsync();
            teachers = await context.Teachers.AsNoTracking()
                .OrderBy(t => t.Name)
                .ToListAsync();
        }

        [Inject] private IJSRuntime JS { get; set; } = default!;

        // The document-table keyboard shortcuts are bound to the open document's lines, once.
        private SchoolClass? keyboardBoundFor;

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // The base page's after-render work runs first, even on renders where the shortcuts
            // are not bound.
            await base.OnAfterRenderAsync(firstRender);
            // The binding is redone whenever a different Entity instance is opened. Re-rendering
            // the same document does not bind the shortcuts again.
            if (Disabled || IsLoading || keyboardBoundFor == Entity)
            {
                return;
            }
            keyboardBoundFor = Entity;
            await JS.InvokeVoidAsync("documentLines.init", "classSectionLines");
            await JS.InvokeVoidAsync("documentLines.init", "classSubjectLines");
        }

        private void AddSection() => Entity.Sections.Add(new Section());

        private void AddSubject() => Entity.Subjects.Add(new ClassSubject());

        protected override async Task<bool> ValidateBeforeSaveAsync()
        {
            Entity.Code = Entity.Code?.Trim() ?? string.Empty;
            Entity.Name = Entity.Name?.Trim() ?? string.Empty;

            // A new class has Id 0 and has nothing to point back at. The self-reference can only
            // arise once the class is stored.
            if (Entity.Id != 0 && Entity.NextClassId == Entity.Id)
            {
                ShowError("A class cannot promote to itself - pick the next class, or leave it empty for the final class.");
                return false;
            }

            // A blank new line - no name, no room, no count - is left over by clicking
            // Add without filling it in; drop it rather than refuse the save.
            Entity.Sections.RemoveAll(s => string.IsNullOrWhiteSpace(s.Name) && s.Id == 0 && s.RoomId is null && s.Capacity == 0);
            // Only a line with nothing filled in is dropped. A line that has a teacher or periods
            // but no subject stays and is refused below.
            Entity.Subjects.RemoveAll(s => s.SubjectId == 0 && s.TeacherId is null && s.PeriodsPerWeek == 0);

            foreach (var section in Entity.Sections)
            {
                // Trimming comes before the empty, length and duplicate checks. A name made only
                // of spaces therefore counts as empty.
                section.Name = section.Name?.Trim() ?? string.Empty;
            }
            if (Entity.Sections.Any(s => s.Name.Length == 0))
            {
                ShowError("Type a name for each section (A, B ...), or remove the empty line.");
                return false;
            }
            if (Entity.Sections.FirstOrDefault(s => s.Name.Length > 20) is { } wide)
            {
                ShowError($"The section name {wide.Name} is too long - 20 letters at most.");
                return false;
            }
            // Names are compared ignoring case and after trimming, so "a" and " A" count as the
            // same section.
            if (Entity.Sections.GroupBy(s => s.Name, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1) is { } sameSection)
            {
                ShowError($"Section {sameSection.Key} is on the class twice.");
                return false;
            }

            if (Entity.Subjects.Any(s => s.SubjectId == 0))
            {
                ShowError("Pick the subject on each subject line, or remove the empty line.");
                return false;
            }
            if (Entity.Subjects.GroupBy(s => s.SubjectId).FirstOrDefault(g => g.Count() > 1) is { } repeated)
            {
                // If the repeated subject is not in the loaded list, the message falls back to a
                // generic name.
                ShowError((subjects.FirstOrDefault(s => s.Id == repeated.Key)?.Name ?? "A subject") + " is on the class twice.");
                return false;
            }

            await using var context = await DbFactory.CreateDbContextAsync();
            // An empty code skips the uniqueness query. Excluding the class's own Id lets an edit
            // keep its code. For a new class that Id is 0.
            if (Entity.Code.Length > 0
                && await context.Classes.AnyAsync(c => c.Code == Entity.Code && c.Id != Entity.Id))
            {
                ShowError($"The code {Entity.Code} is already used by another class.");
                return false;
            }

            // A section taken off the class may still carry students or timetable periods;
            // those are moved first, not silently dropped - and the section is named while
            // its line can still be brought back with Undo.
            if (Entity.Id != 0)
            {
                // Only stored ids count as kept. New lines have id 0 and say nothing about which
                // stored sections remain.
                var kept = Entity.Sections.Where(s => s.Id != 0).Select(s => s.Id).ToList();
                var removed = await context.Sections.AsNoTracking()
                    .Where(s => s.ClassId == Entity.Id && !kept.Contains(s.Id))
                    .ToListAsync();
                foreach (var gone in removed)
                {
                    // Students are checked before timetable periods. The message names the first
                    // section found in either case.
                    if (await context.Students.AnyAsync(s => s.SectionId == gone.Id))
                    {
                        ShowError($"Section {gone.Name} still has students - move them to another section before removing it. Press Undo to bring the section back.");
                        return false;
                    }
                    if (await context.TimetableSlots.AnyAsync(t => t.SectionId == gone.Id))
                    {
                        ShowError($"Section {gone.Name} has periods in the timetable - remove those before removing the section. Press Undo to bring the section back.");
                        return false;
                    }
                }
            }
            return true;
        }

        protected override void PrepareForSave(SchoolClass entity)
        {
            base.PrepareForSave(entity);
            // The lines save in the order they stand in.
            for (var i = 0; i < entity.Sections.Count; i++)
            {
                // SortOrder is 1-based and follows the on-screen order. Three sections A, B, C
                // become 1, 2, 3.
                entity.Sections[i].SortOrder = i + 1;
            }
            for (var i = 0; i < entity.Subjects.Count; i++)
            {
                entity.Subjects[i].SortOrder = i + 1;
            }
        }

        protected override Task SaveNewAsync(SchoolClass entity)
        {
            // A new class saves with brand-new section and subject rows - ids and
            // navigations are cleared so no existing row is attached to it.
            entity.Department = null;
            foreach (var section in entity.Sections)
            {
                // Clearing the ids and foreign keys means every line is inserted as a new row
                // under the new class.
                section.Id = 0;
                section.ClassId = 0;
                section.Class = null;
            }
            foreach (var line in entity.Subjects)
            {
                line.Id = 0;
                line.ClassId = 0;
                line.Class = null;
                line.Subject = null;
                line.Teacher = null;
            }
            return base.SaveNewAsync(entity);
        }

        protected override async Task UpdateAsync(EducationDbContext context, SchoolClass entity)
        {
            // Reconcile over the open context: kept sections keep their row - and with it
            // their students and timetable periods - new ones are added, and sections that
            // left the list go.
            var stored = await context.Sections
                .Where(s => s.ClassId == entity.Id)
                .ToListAsync();
            // The removals are listed up front, before anything is added to the context, so the
            // section lines added below are never counted as removed.
            foreach (var removed in stored.Where(s => entity.Sections.All(f => f.Id != s.Id)).ToList())
            {
                // A section still carrying students cannot vanish in a save - if one
                // slipped past validation, the save fails rather than losing them.
                if (await context.Students.AnyAsync(s => s.SectionId == removed.Id))
                {
                    // Validation has already refused this case. The check is repeated here inside
                    // the save's own context.
                    throw new InvalidOperationException($"Section {removed.Name} still has students - it cannot be removed.");
                }
                context.Sections.Remove(removed);
            }
            foreach (var section in entity.Sections)
            {
                // A line with id 0 is always new. A line whose id is not among this class's stored
                // sections also gets a fresh row, so a row belonging to another class is never
                // taken over.
                var row = section.Id == 0 ? null : stored.FirstOrDefault(s => s.Id == section.Id);
                if (row is null)
                {
                    context.Sections.Add(row = new Section { ClassId = entity.Id });
                }
                row.Name = section.Name;
                row.RoomId = section.RoomId;
                row.Capacity = section.Capacity;
                row.SortOrder = section.SortOrder;
            }

            // The subject lines key on the subject - the class teaches a subject only
            // once - the rest of the line stamped onto the kept rows.
            var load = await context.ClassSubjects
                .Where(s => s.ClassId == entity.Id)
                .ToListAsync();
            // A stored subject line goes only when no line on the form still names its subject.
            context.ClassSubjects.RemoveRange(load.Where(s => entity.Subjects.All(l => l.SubjectId != s.SubjectId)));
            foreach (var line in entity.Subjects)
            {
                // Subject lines are matched on SubjectId, not on Id. Removing a subject and adding
                // it again before saving reuses the stored row. The check against the same subject
                // appearing twice keeps this match to one row.
                var row = load.FirstOrDefault(s => s.SubjectId == line.SubjectId)
                    ?? context.ClassSubjects.Add(new ClassSubject { ClassId = entity.Id, SubjectId = line.SubjectId }).Entity;
                row.TeacherId = line.TeacherId;
                row.PeriodsPerWeek = line.PeriodsPerWeek;
                row.SortOrder = line.SortOrder;
            }

            // The class row itself is updated from a copy without its lines - those were
            // reconciled above.
            var merged = Clone(entity);
            // The lines are emptied so that Update attaches only the class row. Otherwise it would
            // also attach the section and subject rows reconciled above.
            merged.Sections = [];
            merged.Subjects = [];
            context.Update(merged);
        }

        protected override IQueryable<SchoolClass> ApplySearch(IQueryable<SchoolClass> query, string text)
        {
            var pattern = LikePattern(text);
            // The null-forgiving operator only silences the compiler. The expression is translated
            // to SQL, where a class with no department simply fails this LIKE.
            return query.Where(c => EF.Functions.Like(c.SerialNumber, pattern) || EF.Functions.Like(c.Code, pattern)
                || EF.Functions.Like(c.Name, pattern) || EF.Functions.Like(c.Department!.Name, pattern));
        }

        protected override IQueryable<SchoolClass> Query(EducationDbContext context) =>
            context.Classes
                .Include(c => c.Department)
                .Include(c => c.Sections)
                .Include(c => c.Subjects)
                .AsSplitQuery()
                .OrderBy(c => c.Level)
                .ThenBy(c => c.Code)
                .ThenBy(c => c.Id);

        /// <summary>
        /// The lines are copied as new objects without navigations, sorted the way the form shows
        /// them. The copy can be edited without touching the loaded entity.
        /// </summary>
        protected override SchoolClass Clone(SchoolClass s) => new()
        {
            Id = s.Id,
            SerialNumber = s.SerialNumber,
            CreatedUtc = s.CreatedUtc,
            CreatedBy = s.CreatedBy,
            UpdatedUtc = s.UpdatedUtc,
            UpdatedBy = s.UpdatedBy,
            Code = s.Code,
            Name = s.Name,
            DepartmentId = s.DepartmentId,
            Level = s.Level,
            NextClassId = s.NextClassId,
            IsActive = s.IsActive,
            Sections = [.. s.Sections.OrderBy(x => x.SortOrder).ThenBy(x => x.Name).Select(x => new Section
            {
                Id = x.Id,
                ClassId = x.ClassId,
                Name = x.Name,
                RoomId = x.RoomId,
                Capacity = x.Capacity,
                SortOrder = x.SortOrder,
            })],
            Subjects = [.. s.Subjects.OrderBy(x => x.SortOrder).ThenBy(x => x.Id).Select(x => new ClassSubject
            {
                Id = x.Id,
                ClassId = x.ClassId,
                SubjectId = x.SubjectId,
                TeacherId = x.TeacherId,
                PeriodsPerWeek = x.PeriodsPerWeek,
                SortOrder = x.SortOrder,
            })],
        };

        /// <summary>
        /// The audit fields and serial number are left out. Saving, which changes them, does not
        /// alter the fingerprint.
        /// </summary>
        protected override string Fingerprint(SchoolClass e) =>
            string.Join('|',
                e.Code,
                e.Name,
                e.DepartmentId,
                e.Level,
                e.NextClassId,
                e.IsActive,
                // The lines' composition, order included - adding, removing, retyping or
                // reordering any of them under the open document changes the print out.
                string.Join(";", e.Sections.Select(s => string.Join(",", s.Id, s.Name, s.RoomId, s.Capacity))),
                string.Join(";", e.Subjects.Select(s => string.Join(",", s.SubjectId, s.TeacherId, s.PeriodsPerWeek))));

        protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
        [
            Col("Class No", e => e.SerialNumber),
            Col("Code", e => e.Code),
            Col("Name", e => e.Name),
            Col("Department", e => e.Department?.Name),
            Col("Level", e => e.Level),
            Col("Sections", e => SectionNames(e)),
            Col("Subjects", e => e.Subjects.Count),
            Col("Active", e => e.IsActive),
            Col("Created", e => e.CreatedLocal),
            Col("Updated", e => e.UpdatedLocal),
        ];
    }
}
