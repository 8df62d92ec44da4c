/*
 * Shows and edits academic years in a Blazor entry page built on EduEntryPage<AcademicYear>,
 * rendering its form fields and grid columns by hand with RenderTreeBuilder. The form callbacks
 * write straight into the shared Entity, and the base-class hooks overridden here take over from
 * there: creating defaults, cloning, fingerprinting, validating, querying and searching.
 * ValidateBeforeSaveAsync normalises the entity and checks it before a save. AfterSavedAsync runs
 * only for a year flagged as current. It hands that year to AcademicRules.SetCurrentAsync and then
 * reloads.
 */
using System.Linq.Expressions;

using Best.Controls;
using Best.Core;
using Best.Core.Components;
using Best.Core.Components.Entry;
using Best.Core.Components.Pages;
using Best.Core.Entry;

using DevExpress.Blazor;

using Education.Data;
using Education.Models;
using Education.Services;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;

namespace Best.Components.Pages.EducationModule
{
    [Authorize(Policy = "PageAccess")]
    [Route("/education/academic-years")]
    [NoPrerenderMode]
    public class AcademicYears : EduEntryPage<AcademicYear>
    {
        /// <summary>
        /// Pairs an AcademicYear property name with the CSS selector of its input and passes the
        /// pair to EntryScreen. The selector must match the InputId set in NameField, so a rename
        /// has to change both places.
        /// </summary>
        private static readonly (string, string)[] ValidatedFields =
        [
            (nameof(AcademicYear.Name), "#academicYearNameInput")
        ];

        /// <summary>
        /// These overrides supply the values the base page reads for this entity: a sequence key, a
        /// serial prefix, a label, and the text shown for a given year.
        /// </summary>
        protected override string SequenceKey => "EduAcademicYear";
        protected override string SerialPrefix => "AY";
        protected override string EntityLabel => "academic year";
        protected override string DisplayName(AcademicYear entity) => entity.Name;

        /// <summary>
        /// While Disabled is set, only NotFoundContent is rendered and the entry screen is never
        /// built. The two branches use separate sequence numbers because they are different frames.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (Disabled)
            {
                builder.OpenComponent<NotFoundContent>(0);
                builder.CloseComponent();
                return;
            }

            builder.OpenComponent<EntryScreen>(1);
            builder.AddComponentParameter(2, "Title", "Academic Years");
            // The page passes itself as IEntryScreen so that EntryScreen can call back into it.
            // The form and the grid come from BuildFields and BuildColumns as render fragments.
            builder.AddComponentParameter(3, "Page", (IEntryScreen)this);
            builder.AddComponentParameter(4, "ValidatedFields", ValidatedFields);
            builder.AddAttribute(5, "Fields", (RenderFragment)BuildFields);
            builder.AddAttribute(6, "Columns", (RenderFragment)BuildColumns);
            builder.CloseComponent();
        }

        /// <summary>
        /// Builds the six items of the form. The four inputs each span 3 of DevExpress's 12
        /// medium-width columns and fill one row. The two checkboxes span 6 each and fill the next
        /// row.
        /// </summary>
        private void BuildFields(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DxFormLayout>(0);
            builder.AddComponentParameter(1, "CssClass", "w-100 floating-form");
            builder.AddComponentParameter(2, "CaptionPosition", CaptionPosition.Horizontal);
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(items =>
            {
                AddFormItem(items, 0, "Year No", 3, SerialField);
                AddFormItem(items, 1, "Name", 3, NameField);
                AddFormItem(items, 2, "Starts on", 3, StartDateField);
                AddFormItem(items, 3, "Ends on", 3, EndDateField);
                AddFormItem(items, 4, null, 6, CurrentField);
                AddFormItem(items, 5, null, 6, ActiveField);
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// The region resets sequence numbering, so every item can reuse 0 to 3 inside it without
        /// clashing with its siblings. A null caption adds no Caption parameter, which is used for
        /// the checkboxes because they carry their own label. The ChildContent context object is
        /// ignored.
        /// </summary>
        private static void AddFormItem(RenderTreeBuilder builder, int sequence, string? caption, int colSpan, RenderFragment content)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<DxFormLayoutItem>(0);
            if (caption is not null)
                builder.AddComponentParameter(1, "Caption", caption);
            builder.AddComponentParameter(2, "ColSpanMd", colSpan);
            builder.AddAttribute(3, "ChildContent", (RenderFragment<object>)(_ => content));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Two-way binds the serial number as a string. The placeholder tells the user that an
        /// empty number is filled in on save and that typing one and pressing Enter opens it.
        /// </summary>
        private void SerialField(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DxTextBox>(0);
            builder.AddComponentParameter(1, "InputId", SerialInputId);
            builder.AddComponentParameter(2, "NullText", "#auto on save - or type one + Enter to open it");
            builder.AddComponentParameter(3, "Text", Entity.SerialNumber);
            builder.AddComponentParameter(4, "TextChanged",
                EventCallback.Factory.Create<string>(this, value => Entity.SerialNumber = value));
            builder.AddComponentParameter(5, "TextExpression", (Expression<Func<string>>)(() => Entity.SerialNumber));
            builder.CloseComponent();
        }

        /// <summary>
        /// The InputId here must equal the selector in ValidatedFields. The ValidationMessage shows
        /// edit-context messages reported for Entity.Name.
        /// </summary>
        private void NameField(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DxTextBox>(0);
            builder.AddComponentParameter(1, "InputId", "academicYearNameInput");
            builder.AddComponentParameter(2, "CssClass", "required-field");
            builder.AddComponentParameter(3, "NullText", "#e.g. 2026-27");
            builder.AddComponentParameter(4, "Text", Entity.Name);
            builder.AddComponentParameter(5, "TextChanged",
                EventCallback.Factory.Create<string>(this, value => Entity.Name = value));
            builder.AddComponentParameter(6, "TextExpression", (Expression<Func<string>>)(() => Entity.Name));
            builder.CloseComponent();

            builder.OpenComponent<ValidationMessage<string>>(7);
            builder.AddComponentParameter(8, "For", (Expression<Func<string>>)(() => Entity.Name));
            builder.CloseComponent();
        }

        /// <summary>
        /// A required date input that is two-way bound to Entity.StartDate.
        /// </summary>
        private void StartDateField(RenderTreeBuilder builder)
        {
            builder.OpenComponent<AppDateEdit<DateTime>>(0);
            builder.AddComponentParameter(1, "InputId", "academicYearStartInput");
            builder.AddComponentParameter(2, "Required", (bool?)true);
            builder.AddComponentParameter(3, "Date", Entity.StartDate);
            builder.AddComponentParameter(4, "DateChanged",
                EventCallback.Factory.Create<DateTime>(this, value => Entity.StartDate = value));
            builder.AddComponentParameter(5, "DateExpression", (Expression<Func<DateTime>>)(() => Entity.StartDate));
            builder.CloseComponent();
        }

        private void EndDateField(RenderTreeBuilder builder)
        {
            builder.OpenComponent<AppDateEdit<DateTime>>(0);
            builder.AddComponentParameter(1, "InputId", "academicYearEndInput");
            builder.AddComponentParameter(2, "Required", (bool?)true);
            // MinDate is re-read from Entity.StartDate on each render, so the picker's lower bound
            // follows the start date. An end date can therefore be no earlier than the start date
            // itself.
            builder.AddComponentParameter(3, "MinDate", (DateTime?)Entity.StartDate);
            builder.AddComponentParameter(4, "Date", Entity.EndDate);
            builder.AddComponentParameter(5, "DateChanged",
                EventCallback.Factory.Create<DateTime>(this, value => Entity.EndDate = value));
            builder.AddComponentParameter(6, "DateExpression", (Expression<Func<DateTime>>)(() => Entity.EndDate));
            builder.CloseComponent();
        }

        /// <summary>
        /// The label text explains what marking a year as current means. AfterSavedAsync acts on
        /// this flag once the save has gone through.
        /// </summary>
        private void CurrentField(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DxCheckBox<bool>>(0);
            builder.AddComponentParameter(1, "InputId", "academicYearCurrentInput");
            builder.AddComponentParameter(2, "LabelPosition", LabelPosition.Right);
            builder.AddComponentParameter(3, "Checked", Entity.IsCurrent);
            builder.AddComponentParameter(4, "CheckedChanged",
                EventCallback.Factory.Create<bool>(this, value => Entity.IsCurrent = value));
            builder.AddComponentParameter(5, "CheckedExpression", (Expression<Func<bool>>)(() => Entity.IsCurrent));
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(label =>
                label.AddContent(0, "Current year (new students, applications and fees start in it)")));
            builder.CloseComponent();
        }

        /// <summary>
        /// This checkbox has no InputId, unlike the other inputs.
        /// </summary>
        private void ActiveField(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DxCheckBox<bool>>(0);
            builder.AddComponentParameter(1, "LabelPosition", LabelPosition.Right);
            builder.AddComponentParameter(2, "Checked", Entity.IsActive);
            builder.AddComponentParameter(3, "CheckedChanged",
                EventCallback.Factory.Create<bool>(this, value => Entity.IsActive = value));
            builder.AddComponentParameter(4, "CheckedExpression", (Expression<Func<bool>>)(() => Entity.IsActive));
            builder.AddAttribute(5, "ChildContent", (RenderFragment)(label => label.AddContent(0, "Active")));
            builder.CloseComponent();
        }

        /// <summary>
        /// Defines the grid columns in display order through VisibleIndex 0 to 4, followed by
        /// shared Active and audit columns.
        /// </summary>
        private void BuildColumns(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DxGridDataColumn>(0);
            builder.AddComponentParameter(1, "VisibleIndex", 0);
            builder.AddComponentParameter(2, "FieldName", "SerialNumber");
            builder.AddComponentParameter(3, "Caption", "Year No");
            builder.AddComponentParameter(4, "Width", "110px");
            builder.CloseComponent();

            builder.OpenComponent<DxGridDataColumn>(5);
            builder.AddComponentParameter(6, "VisibleIndex", 1);
            builder.AddComponentParameter(7, "FieldName", "Name");
            builder.AddComponentParameter(8, "MinWidth", 140);
            builder.CloseComponent();

            builder.OpenComponent<DateColumn>(9);
            builder.AddComponentParameter(10, "VisibleIndex", 2);
            builder.AddComponentParameter(11, "FieldName", "StartDate");
            builder.AddComponentParameter(12, "Caption", "Starts on");
            builder.CloseComponent();

            builder.OpenComponent<DateColumn>(13);
            builder.AddComponentParameter(14, "VisibleIndex", 3);
            builder.AddComponentParameter(15, "FieldName", "EndDate");
            builder.AddComponentParameter(16, "Caption", "Ends on");
            builder.CloseComponent();

            // The Current column has no FieldName and cannot be sorted. Its template shows a badge
            // only for current rows and leaves every other cell empty.
            builder.OpenComponent<DxGridDataColumn>(17);
            builder.AddComponentParameter(18, "VisibleIndex", 4);
            builder.AddComponentParameter(19, "Caption", "Current");
            builder.AddComponentParameter(20, "Width", "100px");
            builder.AddComponentParameter(21, "AllowSort", (bool?)false);
            builder.AddAttribute(22, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(cell => badge =>
            {
                // The cast assumes every grid row is an AcademicYear.
                if (((AcademicYear)cell.DataItem).IsCurrent)
                {
                    badge.OpenComponent<StatusBadge>(0);
                    badge.AddComponentParameter(1, "Tone", BadgeTone.Ok);
                    badge.AddComponentParameter(2, "Text", "Current");
                    badge.CloseComponent();
                }
            }));
            builder.CloseComponent();

            builder.OpenComponent<ActiveColumn>(23);
            builder.CloseComponent();

            builder.OpenComponent<AuditColumns>(24);
            builder.CloseComponent();
        }

        /// <summary>
        /// A new year starts today and ends the day before the same date one year later. For
        /// example, a start on the 1st of a month gives an end on the last day of the previous
        /// month a year on.
        /// </summary>
        protected override AcademicYear CreateNew() => new()
        {
            StartDate = Today,
            EndDate = Today.AddYears(1).AddDays(-1)
        };

        /// <summary>
        /// Trims the name, turning a null into an empty string, and strips the time from both
        /// dates. This way the rule checks, the duplicate lookup and Fingerprint all see date-only
        /// values. Any failed check shows an error and returns false, and the base page does not
        /// save.
        /// </summary>
        protected override async Task<bool> ValidateBeforeSaveAsync()
        {
            Entity.Name = Entity.Name?.Trim() ?? string.Empty;
            Entity.StartDate = Entity.StartDate.Date;
            Entity.EndDate = Entity.EndDate.Date;

            // The problems found by AcademicRules.YearProblems are joined with spaces into a
            // single message. A null or empty result lets the checks continue.
            var problems = AcademicRules.YearProblems(Entity);
            if (problems is { Count: > 0 })
            {
                ShowError(string.Join(" ", problems));
                return false;
            }

            // A year cannot be current unless it is also active.
            if (Entity.IsCurrent && !Entity.IsActive)
            {
                ShowError("The current year must be active.");
                return false;
            }

            // A fresh context is opened for this check and disposed when the method returns.
            await using var context = await DbFactory.CreateDbContextAsync();
            // The lookup skips an empty name and leaves out the entity's own Id, so saving an
            // edited year does not match its own row. Whether case matters in the comparison
            // depends on the database collation, because the == runs in SQL.
            if (Entity.Name.Length > 0 && await context.AcademicYears
                    .AnyAsync(y => y.Name == Entity.Name && y.Id != Entity.Id))
            {
                ShowError($"There is already an academic year named {Entity.Name}.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// A save that leaves IsCurrent false changes nothing else. For a current year,
        /// SetCurrentAsync runs in its own context, and ReloadAsync then refreshes the list so the
        /// grid shows any rows it changed.
        /// </summary>
        protected override async Task AfterSavedAsync(AcademicYear entity, bool wasEditing)
        {
            if (!entity.IsCurrent)
                return;

            await using var context = await DbFactory.CreateDbContextAsync();
            await AcademicRules.SetCurrentAsync(context, entity.Id);
            await ReloadAsync();
        }

        protected override IQueryable<AcademicYear> ApplySearch(IQueryable<AcademicYear> query, string text)
        {
            // LikePattern builds the pattern from the search text. A row matches if either its
            // serial number or its name fits that pattern.
            var pattern = LikePattern(text);
            return query.Where(y => EF.Functions.Like(y.SerialNumber, pattern)
                                 || EF.Functions.Like(y.Name, pattern));
        }

        /// <summary>
        /// Puts the newest start date first. Ties are broken by descending Id, which keeps the
        /// order stable.
        /// </summary>
        protected override IQueryable<AcademicYear> Query(EducationDbContext context)
            => context.AcademicYears.OrderByDescending(y => y.StartDate).ThenByDescending(y => y.Id);

        /// <summary>
        /// Copies every property, audit fields included. A new property on AcademicYear has to be
        /// added here, or copies will lose it.
        /// </summary>
        protected override AcademicYear Clone(AcademicYear s) => new()
        {
            Id = s.Id,
            SerialNumber = s.SerialNumber,
            CreatedUtc = s.CreatedUtc,
            CreatedBy = s.CreatedBy,
            UpdatedUtc = s.UpdatedUtc,
            UpdatedBy = s.UpdatedBy,
            Name = s.Name,
            StartDate = s.StartDate,
            EndDate = s.EndDate,
            IsCurrent = s.IsCurrent,
            IsActive = s.IsActive
        };

        /// <summary>
        /// Joins the editable fields with "|". Dates pass through .Date, so a time component does
        /// not change the string. SerialNumber and the audit fields are left out, so changing only
        /// those gives the same fingerprint.
        /// </summary>
        protected override string Fingerprint(AcademicYear e) => string.Join("|",
            e.Name, e.StartDate.Date, e.EndDate.Date, e.IsCurrent, e.IsActive);

        /// <summary>
        /// The order in this list sets the export column order. Created and Updated export the
        /// local-time audit values.
        /// </summary>
        protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
        [
            Col("Year No", e => e.SerialNumber),
            Col("Name", e => e.Name),
            Col("Starts on", e => e.StartDate),
            Col("Ends on", e => e.EndDate),
            Col("Current", e => e.IsCurrent),
            Col("Active", e => e.IsActive),
            Col("Created", e => e.CreatedLocal),
            Col("Updated", e => e.UpdatedLocal)
        ];

        /// <summary>
        /// The [NoPrerenderMode] attribute on the page resolves to this type, which renders the
        /// page interactively without prerendering.
        /// </summary>
        private sealed class NoPrerenderModeAttribute : RenderModeAttribute
        {
            public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
        }
    }
}
