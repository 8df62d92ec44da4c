/*
 * A Blazor page for maintaining education subjects that builds its whole UI in code with
 * RenderTreeBuilder instead of Razor markup. It hands an EntryScreen component the page itself,
 * the form-field fragment, the grid-column fragment and the validated-field list, and relies on
 * the inherited EduEntryPage<Subject> members such as Entity, Disabled, DbFactory and ShowError.
 * The overrides near the end tell the base class how to query, search, copy, fingerprint and
 * export subjects. Saving is gated by ValidateBeforeSaveAsync, which trims the code and name and
 * refuses a code already held by another subject.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Best.Controls;
using Best.Core.Components;
using Best.Core.Components.Entry;
using Best.Core.Components.Pages;
using DevExpress.Blazor;
using Education;
using Education.Data;
using Education.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;

namespace Best.Components.Pages.EducationModule
{
    [Authorize(Policy = "PageAccess")]
    [Route("/education/subjects")]
    [RenderModeInteractiveNoPrerender]
    public class Subjects : EduEntryPage<Subject>
    {
        /// <summary>
        /// Pairs each validated field with the CSS selector of its input; the selectors are the
        /// InputId values given in BuildFields with a leading '#', so renaming an input id means
        /// updating this table too.
        /// </summary>
        private static readonly (string Field, string SelectorId)[] ValidatedFields =
        {
            ("Code", "#subjectCodeInput"),
            ("Name", "#subjectNameInput"),
        };

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // When the page is disabled, only NotFoundContent is rendered and none of the entry
            // screen is built.
            if (Disabled)
            {
                builder.OpenComponent<NotFoundContent>(0);
                builder.CloseComponent();
                return;
            }

            // The two branches use distinct literal sequence numbers (0 versus 1 to 6), which
            // keeps Blazor's diffing stable when Disabled flips.
            builder.OpenComponent<EntryScreen>(1);
            builder.AddComponentParameter(2, "Title", "Subjects");
            builder.AddComponentParameter(3, "Page", this);
            builder.AddComponentParameter(4, "ValidatedFields", ValidatedFields);
            // Method groups are passed as fragments, so each render re-reads the current Entity
            // rather than a captured copy.
            builder.AddComponentParameter(5, "Fields", (RenderFragment)BuildFields);
            builder.AddComponentParameter(6, "Columns", (RenderFragment)BuildColumns);
            builder.CloseComponent();
        }

        private void BuildFields(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DxFormLayout>(0);
            builder.AddComponentParameter(1, "CssClass", "w-100 floating-form");
            builder.AddComponentParameter(2, "CaptionPosition", CaptionPosition.Vertical);
            builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(layout =>
            {
                // The serial box is bound like the others but passes validated false, so no
                // ValidationMessage is added below it.
                AddItem(layout, 10, "Subject No", 3, box =>
                    AddTextBox(box, SerialInputId, null, "#auto on save - or type one + Enter to open it",
                        Entity.SerialNumber, value => Entity.SerialNumber = value, () => Entity.SerialNumber, false));
                // Item sequences step by 10 because AddItem consumes up to four consecutive
                // numbers from the one it is given.
                AddItem(layout, 20, "Code", 3, box =>
                    AddTextBox(box, "subjectCodeInput", "required-field", "#e.g. MAT, PHY",
                        Entity.Code, value => Entity.Code = value, () => Entity.Code, true));
                AddItem(layout, 30, "Name", 6, box =>
                    AddTextBox(box, "subjectNameInput", "required-field", "#e.g. Mathematics, Physics",
                        Entity.Name, value => Entity.Name = value, () => Entity.Name, true));
                AddItem(layout, 40, "Type", 3, combo =>
                {
                    combo.OpenComponent<EnumComboBox<SubjectType>>(0);
                    combo.AddComponentParameter(1, "InputId", "subjectTypeInput");
                    combo.AddComponentParameter(2, "Value", Entity.SubjectType);
                    combo.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<SubjectType>(this, value => Entity.SubjectType = value));
                    combo.AddComponentParameter(4, "ValueExpression", (Expression<Func<SubjectType>>)(() => Entity.SubjectType));
                    combo.CloseComponent();
                });
                // Checkbox items pass a null caption so AddItem omits the Caption parameter; the
                // text is shown by the checkbox's own label instead.
                AddItem(layout, 50, null, 5, check =>
                    AddCheckBox(check, "subjectElectiveInput", Entity.IsElective, value => Entity.IsElective = value,
                        () => Entity.IsElective, "Elective (students choose it)"));
                AddItem(layout, 60, null, 4, check =>
                    AddCheckBox(check, null, Entity.IsActive, value => Entity.IsActive = value,
                        () => Entity.IsActive, "Active"));
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Uses sequence for the item and sequence+1 to +3 for its parameters; for example 20 gives
        /// item 20, Caption 21, ColSpanMd 22, ChildContent 23. ChildContent is a
        /// RenderFragment&lt;object&gt; that ignores its context and returns content.
        /// </summary>
        private static void AddItem(RenderTreeBuilder builder, int sequence, string caption, int colSpanMd, RenderFragment content)
        {
            builder.OpenComponent<DxFormLayoutItem>(sequence);
            if (caption != null)
            {
                builder.AddComponentParameter(sequence + 1, "Caption", caption);
            }
            builder.AddComponentParameter(sequence + 2, "ColSpanMd", colSpanMd);
            builder.AddComponentParameter(sequence + 3, "ChildContent", (RenderFragment<object>)(_ => content));
            builder.CloseComponent();
        }

        /// <summary>
        /// The text box gets a snapshot of value for Text, writes edits back through setValue on
        /// TextChanged, and uses expression to identify the field for the form's validation. When
        /// validated is true, a ValidationMessage bound to that same expression is added right
        /// after it at sequences 7 and 8.
        /// </summary>
        private void AddTextBox(RenderTreeBuilder builder, string inputId, string cssClass, string nullText,
            string value, Action<string> setValue, Expression<Func<string>> expression, bool validated)
        {
            builder.OpenComponent<DxTextBox>(0);
            builder.AddComponentParameter(1, "InputId", inputId);
            if (cssClass != null)
            {
                builder.AddComponentParameter(2, "CssClass", cssClass);
            }
            builder.AddComponentParameter(3, "NullText", nullText);
            builder.AddComponentParameter(4, "Text", value);
            builder.AddComponentParameter(5, "TextChanged", EventCallback.Factory.Create<string>(this, setValue));
            builder.AddComponentParameter(6, "TextExpression", expression);
            builder.CloseComponent();
            if (validated)
            {
                builder.OpenComponent<ValidationMessage<string>>(7);
                builder.AddComponentParameter(8, "For", expression);
                builder.CloseComponent();
            }
        }

        /// <summary>
        /// InputId is added only when one is given, as the Active checkbox passes null; the label
        /// is rendered as child content to the right of the box.
        /// </summary>
        private void AddCheckBox(RenderTreeBuilder builder, string inputId, bool value, Action<bool> setValue,
            Expression<Func<bool>> expression, string label)
        {
            builder.OpenComponent<DxCheckBox<bool>>(0);
            if (inputId != null)
            {
                builder.AddComponentParameter(1, "InputId", inputId);
            }
            builder.AddComponentParameter(2, "LabelPosition", LabelPosition.Right);
            builder.AddComponentParameter(3, "Checked", value);
            builder.AddComponentParameter(4, "CheckedChanged", EventCallback.Factory.Create<bool>(this, setValue));
            builder.AddComponentParameter(5, "CheckedExpression", expression);
            builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(content => content.AddContent(7, label)));
            builder.CloseComponent();
        }

        /// <summary>
        /// Columns appear in VisibleIndex order 0 to 4, followed by ActiveColumn and AuditColumns,
        /// which are added with no parameters set here.
        /// </summary>
        private void BuildColumns(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DxGridDataColumn>(0);
            builder.AddComponentParameter(1, "VisibleIndex", 0);
            builder.AddComponentParameter(2, "FieldName", "SerialNumber");
            builder.AddComponentParameter(3, "Caption", "Subject No");
            builder.AddComponentParameter(4, "Width", "120px");
            builder.CloseComponent();

            builder.OpenComponent<DxGridDataColumn>(5);
            builder.AddComponentParameter(6, "VisibleIndex", 1);
            builder.AddComponentParameter(7, "FieldName", "Code");
            builder.AddComponentParameter(8, "Width", "120px");
            builder.CloseComponent();

            builder.OpenComponent<DxGridDataColumn>(9);
            builder.AddComponentParameter(10, "VisibleIndex", 2);
            builder.AddComponentParameter(11, "FieldName", "Name");
            builder.AddComponentParameter(12, "MinWidth", 200);
            builder.CloseComponent();

            builder.OpenComponent<EnumColumn<SubjectType>>(13);
            builder.AddComponentParameter(14, "VisibleIndex", 3);
            builder.AddComponentParameter(15, "FieldName", "SubjectType");
            builder.AddComponentParameter(16, "Caption", "Type");
            builder.AddComponentParameter(17, "Width", "120px");
            builder.CloseComponent();

            // This column has no FieldName, so its text comes only from CellDisplayTemplate, which
            // casts the row to Subject and shows "Elective" for true and nothing for false;
            // sorting is turned off explicitly.
            builder.OpenComponent<DxGridDataColumn>(18);
            builder.AddComponentParameter(19, "VisibleIndex", 4);
            builder.AddComponentParameter(20, "Caption", "Elective");
            builder.AddComponentParameter(21, "Width", "100px");
            builder.AddComponentParameter(22, "AllowSort", (bool?)false);
            builder.AddComponentParameter(23, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context => cell =>
                cell.AddContent(24, ((Subject)context.DataItem).IsElective ? "Elective" : "")));
            builder.CloseComponent();

            builder.OpenComponent<ActiveColumn>(25);
            builder.CloseComponent();

            builder.OpenComponent<AuditColumns>(26);
            builder.CloseComponent();
        }

        /// <summary>
        /// Fixed strings the base class reads for this entity type, kept as overrides so each entry
        /// page supplies its own.
        /// </summary>
        protected override string SequenceKey => "EduSubject";
        protected override string SerialPrefix => "SB";
        protected override string EntityLabel => "subject";

        /// <summary>
        /// Subjects are named by their Name, not their code or serial number.
        /// </summary>
        protected override string DisplayName(Subject entity) => entity.Name;

        /// <summary>Subject codes must be unique.</summary>
        protected override async Task<bool> ValidateBeforeSaveAsync()
        {
            // Trimming first means " MAT " is stored and compared as "MAT", and a null code or
            // name becomes an empty string rather than staying null.
            Entity.Code = Entity.Code?.Trim() ?? string.Empty;
            Entity.Name = Entity.Name?.Trim() ?? string.Empty;
            // The context lives only for this check and is disposed asynchronously when the method
            // returns.
            await using var context = await DbFactory.CreateDbContextAsync();
            // An empty code skips the lookup, so this method never rejects a blank code. Excluding
            // the entity's own Id lets an existing subject save again with its unchanged code; the
            // equality runs in the database, so case handling follows its collation.
            if (Entity.Code.Length > 0
                && await context.Subjects.AnyAsync(s => s.Code == Entity.Code && s.Id != Entity.Id))
            {
                ShowError("The code " + Entity.Code + " is already used by another subject.");
                return false;
            }

            return true;
        }

	protected override IQueryable<Subject> ApplySearch(IQueryable<Subject> query, string text)
	{
		// The LIKE pattern comes from the inherited LikePattern, and a row matches when its serial
		// number, code or name fits it.
		var pattern = LikePattern(text);
		return query.Where(s => EF.Functions.Like(s.SerialNumber, pattern)
			|| EF.Functions.Like(s.Code, pattern)
			|| EF.Functions.Like(s.Name, pattern));
	}

	/// <summary>
	/// The list is ordered by Code before any search filter is applied on top of this query.
	/// </summary>
	protected override IQueryable<Subject> Query(EducationDbContext context) => context.Subjects.OrderBy(s => s.Code);

        /// <summary>
        /// Copies each listed field, including the audit fields, into a new Subject; a property
        /// added to Subject is not copied unless it is added here.
        /// </summary>
        protected override Subject Clone(Subject s) => new()
        {
            Id = s.Id,
            SerialNumber = s.SerialNumber,
            Code = s.Code,
            Name = s.Name,
            SubjectType = s.SubjectType,
            IsElective = s.IsElective,
            IsActive = s.IsActive,
            CreatedUtc = s.CreatedUtc,
            CreatedBy = s.CreatedBy,
            UpdatedUtc = s.UpdatedUtc,
            UpdatedBy = s.UpdatedBy,
        };

        /// <summary>
        /// Joins only the user-editable fields, so a change to Id, serial or audit values leaves it
        /// the same; for example code "MAT", name "Mathematics", not elective and active gives
        /// "MAT|Mathematics|", then the type's name, then "|False|True".
        /// </summary>
        protected override string Fingerprint(Subject e) =>
            string.Join("|", e.Code, e.Name, e.SubjectType, e.IsElective, e.IsActive);

        /// <summary>
        /// Built once per page instance; Type is exported as its EnumOption label and the dates as
        /// the entity's local-time values.
        /// </summary>
        protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
        [
            Col("Subject No", e => e.SerialNumber),
            Col("Code", e => e.Code),
            Col("Name", e => e.Name),
            Col("Type", e => EnumOption<SubjectType>.Label(e.SubjectType)),
            Col("Elective", e => e.IsElective),
            Col("Active", e => e.IsActive),
            Col("Created", e => e.CreatedLocal),
            Col("Updated", e => e.UpdatedLocal),
        ];

        /// <summary>
        /// Supplies RenderModes.InteractiveNoPrerender as the render mode through
        /// RenderModeAttribute.
        /// </summary>
        private sealed class RenderModeInteractiveNoPrerenderAttribute : RenderModeAttribute
        {
            public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
        }
    }
}
