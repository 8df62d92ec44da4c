using System.ComponentModel.DataAnnotations;
using Best.Controls;
using Education.Data;
using Education.Models;
using Education.Services;
using Best.Core.Entry;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;

namespace Best.Components.Pages.EducationModule
{
    /// <summary>Guardians, with their children as lines: ticking "Primary contact" on a child takes the tick off the student's other parents.</summary>
    [Authorize(Policy = "PageAccess")]
    [Route("/education/parents")]
    public partial class Parents : EduEntryPage<Parent>
    {
        [Inject] IJSRuntime JS { get; set; } = default!;

        /// <summary>
        /// New parents start with this relation so the required choice is never blank.
        /// </summary>
        const GuardianRelation DefaultRelation = GuardianRelation.Father;

        static readonly (string, string)[] ValidatedFields =
            [("Name", "#parentNameInput"), ("Phone", "#parentPhoneInput"), ("Email", "#parentEmailInput")];

        protected override string SequenceKey => "EduParent";
        protected override string SerialPrefix => "GP";
        protected override string EntityLabel => "parent";

        protected override string DisplayName(Parent entity) => entity.Name;
        protected override Parent CreateNew() => new() { Relation = DefaultRelation };

        /// <summary>The students a child line may pick: its own, plus every active student not already on another line of this parent.</summary>
        IEnumerable<Student> StudentChoicesFor(StudentParent child) =>
            students.Where(s => s.Id == child.StudentId ||
                s.Status == StudentStatus.Studying &&
                !Entity.Children.Any(other => !ReferenceEquals(other, child) && other.StudentId == s.Id));

        /// <summary>The class a child is in, for the lines-grid's Class column — the roster is already here for the pickers, so nothing is asked twice.</summary>
        string ClassOf(int studentId) => students.FirstOrDefault(s => s.Id == studentId)?.ClassAndSection ?? string.Empty;

        // Loaded once per visit for the student pickers.
        List<Student> students = [];

        /// <summary>
        /// Loaded without tracking, with class and section, for the pickers and the Class column;
        /// ordered by serial number.
        /// </summary>
        protected override async Task OnLoadedAsync(EducationDbContext context) =>
            students = await context.Students.AsNoTracking()
                .Include(s => s.Class).Include(s => s.Section)
                .OrderBy(s => s.SerialNumber).ToListAsync();

        /// <summary>The Children line-grid's keyboard: bound once per loaded document, after the markup is in the page.</summary>
        Parent? keyboardBoundFor;

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            await base.OnAfterRenderAsync(firstRender);
            // Binding happens once per loaded document: after a new record or another parent is
            // loaded, Entity is a different object, so the reference check lets the keyboard be
            // bound again, while ordinary re-renders of the same document skip it.
            if (Disabled || IsLoading || ReferenceEquals(keyboardBoundFor, Entity)) return;
            keyboardBoundFor = Entity;
            await JS.InvokeVoidAsync("documentLines.init", "parentChildLines");
        }

        void AddChild() => Entity.Children.Add(new StudentParent());

        /// <summary>Tidies the fields before saving: trims spaces, requires a relation, drops empty child lines and checks the rest
        /// against the academic rules.</summary>
        protected override Task<bool> ValidateBeforeSaveAsync()
        {
            Entity.Name = Entity.Name?.Trim() ?? string.Empty;
            Entity.Phone = Entity.Phone?.Trim() ?? string.Empty;
            Entity.Email = Blank(Entity.Email);
            Entity.Occupation = Blank(Entity.Occupation);
            Entity.Address = Blank(Entity.Address);
            Entity.City = Blank(Entity.City);
            // The relation is an enum bound from a combo box, so an undefined value is refused
            // here rather than stored.
            if (!Enum.IsDefined(Entity.Relation)) { ShowError("Pick how the parent is related to the children."); return Task.FromResult(false); }

            // A line with no student is dropped unless it is ticked as primary contact; such a
            // ticked, studentless line stays and is left to the academic rules to reject rather
            // than silently vanishing.
            Entity.Children.RemoveAll(c => c.StudentId is 0 && !c.IsPrimaryContact); // an empty line is no child at all
            var problems = AcademicRules.ChildrenProblems(Entity.Children);
            if (problems.Count > 0) { ShowError(string.Join(" ", problems)); return Task.FromResult(false); }
            return Task.FromResult(true);
        }

        protected override async Task SaveNewAsync(Parent entity)
        {
            // The parent is saved first without its children; they are linked once it has its id.
            var header = Clone(entity);
            header.Children = []; // the children are linked after the parent is saved
            await base.SaveNewAsync(header);
            // The base save fills the id and serial number on the cloned header, so they are
            // copied back to let AfterSavedAsync link the children under the new id and show the
            // assigned number.
            entity.Id = header.Id; entity.SerialNumber = header.SerialNumber;
        }

        protected override async Task UpdateAsync(EducationDbContext context, Parent entity)
        {
            var header = Clone(entity);
            // Without emptying the children here, Update would also attach the child links and the
            // separate save in AfterSavedAsync would work on the same rows twice.
            header.Children = []; // the children are saved apart after the parent
            context.Update(header);
            await Task.CompletedTask;
        }

        protected override async Task AfterSavedAsync(Parent entity, bool wasEditing)
        {
            await using var context = await DbFactory.CreateDbContextAsync();
            // Children are saved through their own context once the parent exists, as (student,
            // primary) pairs; the primary-contact tick clearing the student's other parents
            // depends on this call.
            await AcademicRules.SaveChildrenAsync(context, entity.Id,
                entity.Children.Select(c => (c.StudentId, c.IsPrimaryContact)), CancellationToken.None);
        }

        protected override IQueryable<Parent> ApplySearch(IQueryable<Parent> query, string text)
        {
            // Search matches the serial number, name, phone, or any child's name or serial number
            // with one LIKE pattern.
            var pattern = LikePattern(text);
            return query.Where(p => EF.Functions.Like(p.SerialNumber, pattern) || EF.Functions.Like(p.Name, pattern)
                                    || EF.Functions.Like(p.Phone, pattern) || p.Children.Any(c =>
                                           EF.Functions.Like(c.Student.Name, pattern) || EF.Functions.Like(c.Student.SerialNumber, pattern)));
        }

        /// <summary>
        /// Newest parents first; children and their students are included for the Children column,
        /// export and search.
        /// </summary>
        protected override IQueryable<Parent> Query(EducationDbContext context) => context.Parents
            .Include(p => p.Children).ThenInclude(c => c.Student)
            .OrderByDescending(p => p.Id);

        /// <summary>The children's names for a parent's grid cell and export.</summary>
        static string ChildNames(Parent parent) => string.Join(", ", parent.Children
            .Where(c => c.Student is not null).OrderBy(c => c.Student!.SerialNumber).Select(c => c.Student!.Display));

        /// <summary>Null for a blank, otherwise trimmed — so the text columns hold NULL rather than spaces.</summary>
        static string? Blank(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

        /// <summary>
        /// Only the scalar fields and the child links' ids and flags are copied into fresh objects,
        /// so the saved header never shares the tracked students of the loaded list. Children are
        /// ordered by Id so two clones of the same parent list their lines alike.
        /// </summary>
        protected override Parent Clone(Parent s) => new()
        {
            Id = s.Id, SerialNumber = s.SerialNumber,
            CreatedBy = s.CreatedBy, CreatedUtc = s.CreatedUtc, UpdatedUtc = s.UpdatedUtc, UpdatedBy = s.UpdatedBy,
            Name = s.Name, Relation = s.Relation, Phone = s.Phone, Email = s.Email, Occupation = s.Occupation,
            Address = s.Address, City = s.City, IsActive = s.IsActive,
            Children = [.. s.Children.OrderBy(c => c.Id).Select(c => new StudentParent
            {
                Id = c.Id, ParentId = c.ParentId, StudentId = c.StudentId, IsPrimaryContact = c.IsPrimaryContact,
            })],
        };

        /// <summary>
        /// Changes are detected on the fields the user can edit and on each line's student and
        /// tick, in line order; serial number and audit fields are left out.
        /// </summary>
        protected override string Fingerprint(Parent e) => string.Join("|",
            e.Name, e.Relation, e.Phone, e.Email, e.Occupation, e.Address, e.City, e.IsActive,
            string.Join(";", e.Children.Select(c => $"{c.StudentId},{c.IsPrimaryContact}")));

        protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
        [
            Col("Parent No", e => e.SerialNumber), Col("Name", e => e.Name),
            Col("Relation", e => Enum.IsDefined(e.Relation) ? EnumOption<GuardianRelation>.Label(e.Relation) : null),
            Col("Phone", e => e.Phone), Col("Email", e => e.Email), Col("Occupation", e => e.Occupation),
            Col("Address", e => e.Address), Col("City", e => e.City),
            Col("Children", ChildNames), Col("Active", e => e.IsActive), Col("Created", e => e.CreatedLocal), Col("Updated", e => e.UpdatedLocal),
        ];
    }
}
