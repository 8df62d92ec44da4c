/*
 * Builds a Blazor entry page for fee categories by writing the render tree by hand instead of with
 * markup, and fills in the hooks of the EduEntryPage base class. The render pass hands EntryScreen
 * this page, two render fragments (the edit form and the grid columns) and the list of validated
 * inputs. Before a save, the code is trimmed and upper-cased, the name is trimmed, and the code is
 * checked for uniqueness against the database. Other hooks supply LIKE-based search over three
 * columns, ordering by code, a copy method, a pipe-joined fingerprint of the editable fields and
 * the export column list.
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
using Best.Core.Entry;
using DevExpress.Blazor;
using Education.Data;
using Education.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;

namespace Best.Components.Pages.EducationModule;

/// <summary>
/// Fee categories entry/listing: the setup grid for the kinds of fees charged.
/// Each category has a number (#auto on save), a unique upper-case Code, a Name,
/// a Kind and an Active flag.
/// </summary>
[Authorize(Policy = "PageAccess")]
[Route("/education/fee-categories")]
[FeeCategories.NoPrerenderRenderMode]
public class FeeCategories : EduEntryPage<FeeCategory>
{
    /// <summary>
    /// Pairs each bound field with a CSS selector for its input, which is passed to EntryScreen;
    /// the selectors match the InputId values given to TextBox below, plus a leading '#'.
    /// </summary>
    private static readonly (string Field, string InputId)[] ValidatedFields =
    [
        (nameof(FeeCategory.Code), "#feeCategoryCodeInput"),
        (nameof(FeeCategory.Name), "#feeCategoryNameInput"),
    ];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A disabled page renders only NotFoundContent and returns early, so none of the entry
        // screen's fragments are built.
        if (Disabled)
        {
            builder.OpenComponent<NotFoundContent>(0);
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<EntryScreen>(1);
        builder.AddComponentParameter(2, "Title", "Fee Categories");
        builder.AddComponentParameter(3, "Page", (IEntryScreen)this);
        builder.AddComponentParameter(4, "ValidatedFields", ValidatedFields);
        builder.AddAttribute(5, "Fields", (RenderFragment)BuildFields);
        builder.AddAttribute(6, "Columns", (RenderFragment)BuildColumns);
        builder.CloseComponent();
    }

    private void BuildFields(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxFormLayout>(0);
        builder.AddComponentParameter(1, "CssClass", "w-100 floating-form");
        builder.AddComponentParameter(2, "CaptionPosition", default(CaptionPosition));
        // Each fragment keeps its own sequence numbers. FormItem uses sequence through sequence+3,
        // so items are spaced 10 apart. For example, the Code item at 10 uses 10 to 13, clear of
        // the Name item's 20 to 23.
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(layout =>
        {
            FormItem(layout, 0, "Category No", 3, item =>
            {
                // Passing null as the CSS class makes TextBox skip the CssClass parameter for this
                // input.
                TextBox(item, SerialInputId, null, "#auto on save - or type one + Enter to open it",
                    () => Entity.SerialNumber, Entity.SerialNumber, value => Entity.SerialNumber = value);
            });

            FormItem(layout, 10, "Code", 2, item =>
            {
                TextBox(item, "feeCategoryCodeInput", "required-field", "#e.g. TUI, EXM",
                    () => Entity.Code, Entity.Code, value => Entity.Code = value);
                // Sequence 7 follows TextBox's fixed 0 to 6 in the same item fragment. The For
                // expression points at the same property as the text box's TextExpression, so
                // messages for Code show here.
                item.OpenComponent<ValidationMessage<string>>(7);
                item.AddComponentParameter(8, "For", (Expression<Func<string>>)(() => Entity.Code));
                item.CloseComponent();
            });

            FormItem(layout, 20, "Name", 4, item =>
            {
                TextBox(item, "feeCategoryNameInput", "required-field", "#e.g. Tuition fee",
                    () => Entity.Name, Entity.Name, value => Entity.Name = value);
                item.OpenComponent<ValidationMessage<string>>(7);
                item.AddComponentParameter(8, "For", (Expression<Func<string>>)(() => Entity.Name));
                item.CloseComponent();
            });

            FormItem(layout, 30, "Kind", 3, item =>
            {
                item.OpenComponent<EnumComboBox<FeeKind>>(0);
                item.AddComponentParameter(1, "InputId", "feeCategoryKindInput");
                item.AddComponentParameter(2, "Value", Entity.Kind);
                item.AddComponentParameter(3, "ValueChanged",
                    EventCallback.Factory.Create<FeeKind>(this, (Action<FeeKind>)(value => Entity.Kind = value)));
                item.AddComponentParameter(4, "ValueExpression", (Expression<Func<FeeKind>>)(() => Entity.Kind));
                item.CloseComponent();
            });

            // With a null caption, FormItem leaves Caption unset, and the checkbox's own "Active"
            // child content acts as its label.
            FormItem(layout, 40, null, 6, item =>
            {
                item.OpenComponent<DxCheckBox<bool>>(0);
                item.AddComponentParameter(1, "LabelPosition", default(LabelPosition));
                item.AddComponentParameter(2, "Checked", Entity.IsActive);
                item.AddComponentParameter(3, "CheckedChanged",
                    EventCallback.Factory.Create<bool>(this, (Action<bool>)(value => Entity.IsActive = value)));
                item.AddComponentParameter(4, "CheckedExpression", (Expression<Func<bool>>)(() => Entity.IsActive));
                item.AddComponentParameter(5, "ChildContent", (RenderFragment)(label => label.AddContent(0, "Active")));
                item.CloseComponent();
            });
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Wraps content in a RenderFragment&lt;object&gt; that ignores its context argument. Caption
    /// is added at sequence+1 only when it is non-null, while ColSpanMd and ChildContent always use
    /// sequence+2 and sequence+3.
    /// </summary>
    private static void FormItem(RenderTreeBuilder builder, int sequence, string? caption, int colSpanMd, RenderFragment content)
    {
        builder.OpenComponent<DxFormLayoutItem>(sequence);
        if (caption is not null)
            builder.AddComponentParameter(sequence + 1, "Caption", caption);
        builder.AddComponentParameter(sequence + 2, "ColSpanMd", colSpanMd);
        builder.AddAttribute(sequence + 3, "ChildContent", (RenderFragment<object>)(_ => content));
        builder.CloseComponent();
    }

    /// <summary>
    /// Always writes at sequences 0 to 6 of the builder it gets, so callers add further components
    /// at 7 or above. The Text, TextChanged and TextExpression trio makes two-way binding:
    /// TextChanged runs setValue on this page, and TextExpression identifies the field for
    /// validation.
    /// </summary>
    private void TextBox(RenderTreeBuilder builder, string inputId, string? cssClass, string nullText,
        Expression<Func<string>> field, string value, Action<string> setValue)
    {
        builder.OpenComponent<DxTextBox>(0);
        builder.AddComponentParameter(1, "InputId", inputId);
        if (cssClass is not null)
            builder.AddComponentParameter(2, "CssClass", cssClass);
        builder.AddComponentParameter(3, "NullText", nullText);
        builder.AddComponentParameter(4, "Text", value);
        builder.AddComponentParameter(5, "TextChanged", EventCallback.Factory.Create<string>(this, setValue));
        builder.AddComponentParameter(6, "TextExpression", field);
        builder.CloseComponent();
    }

    /// <summary>
    /// Static because no column depends on the current entity. Sequences run from 0 to 19 without
    /// reuse across the six components.
    /// </summary>
    private static void BuildColumns(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxGridDataColumn>(0);
        builder.AddComponentParameter(1, "VisibleIndex", 0);
        builder.AddComponentParameter(2, "FieldName", "SerialNumber");
        builder.AddComponentParameter(3, "Caption", "Category No");
        builder.AddComponentParameter(4, "Width", "125px");
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(5);
        builder.AddComponentParameter(6, "VisibleIndex", 1);
        builder.AddComponentParameter(7, "FieldName", "Code");
        builder.AddComponentParameter(8, "Width", "110px");
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(9);
        builder.AddComponentParameter(10, "VisibleIndex", 2);
        builder.AddComponentParameter(11, "FieldName", "Name");
        builder.AddComponentParameter(12, "MinWidth", 200);
        builder.CloseComponent();

        builder.OpenComponent<EnumColumn<FeeKind>>(13);
        builder.AddComponentParameter(14, "VisibleIndex", 3);
        builder.AddComponentParameter(15, "FieldName", "Kind");
        builder.AddComponentParameter(16, "Caption", "Kind");
        builder.AddComponentParameter(17, "Width", "140px");
        builder.CloseComponent();

        builder.OpenComponent<ActiveColumn>(18);
        builder.CloseComponent();

        builder.OpenComponent<AuditColumns>(19);
        builder.CloseComponent();
    }

    protected override string? SequenceKey => "EduFeeCategory";
    protected override string? SerialPrefix => "FC";
    protected override string EntityLabel => "fee category";
    protected override string DisplayName(FeeCategory entity) => entity.Name;
    protected override async Task<bool> ValidateBeforeSaveAsync()
    {
        // Normalises before the check so comparisons use the stored form. For example, " tui "
        // becomes "TUI", and a null code or name becomes empty.
        Entity.Code = Entity.Code?.Trim().ToUpperInvariant() ?? string.Empty;
        Entity.Name = Entity.Name?.Trim() ?? string.Empty;

        // A fresh context from the factory is used only for this check and is disposed
        // asynchronously when the method ends.
        await using var context = await DbFactory.CreateDbContextAsync();
        // An empty code skips the duplicate check. Excluding the entity's own Id lets an existing
        // category save again with its unchanged code.
        if (Entity.Code.Length > 0 &&
            await context.FeeCategories.AnyAsync(c => c.Code == Entity.Code && c.Id != Entity.Id))
        {
            ShowError($"The code {Entity.Code} is already used by another fee category.");
            // Returning false after ShowError tells the base class to stop the save.
            return false;
        }
        return true;
    }
    protected override IQueryable<FeeCategory> ApplySearch(IQueryable<FeeCategory> query, string text)
    {
        // The pattern comes from the base class's LikePattern. A row matches if the serial number,
        // code or name fits it.
        var pattern = LikePattern(text);
        return query.Where(c =>
            EF.Functions.Like(c.SerialNumber, pattern) ||
            EF.Functions.Like(c.Code, pattern) ||
            EF.Functions.Like(c.Name, pattern));
    }

    protected override IQueryable<FeeCategory> Query(EducationDbContext context) =>
        context.FeeCategories.OrderBy(c => c.Code);

    /// <summary>
    /// Builds a new instance field by field, copying the audit fields as well as the editable ones.
    /// </summary>
    protected override FeeCategory Clone(FeeCategory s) => new()
    {
        Id = s.Id,
        SerialNumber = s.SerialNumber,
        CreatedUtc = s.CreatedUtc,
        CreatedBy = s.CreatedBy,
        UpdatedUtc = s.UpdatedUtc,
        UpdatedBy = s.UpdatedBy,
        Code = s.Code,
        Name = s.Name,
        Kind = s.Kind,
        IsActive = s.IsActive,
    };

    /// <summary>
    /// Covers only the editable fields, not the Id, serial number or audit fields. For example,
    /// Code "TUI", Name "Tuition fee" and IsActive true give "TUI|Tuition fee|" followed by the
    /// Kind's enum name and "|True".
    /// </summary>
    protected override string Fingerprint(FeeCategory e) =>
        string.Join("|", e.Code, e.Name, e.Kind, e.IsActive);

    /// <summary>
    /// Kind is exported as its enum name through ToString, and the audit times use the entity's
    /// local-time properties.
    /// </summary>
    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Category No", e => e.SerialNumber),
        Col("Code", e => e.Code),
        Col("Name", e => e.Name),
        Col("Kind", e => e.Kind.ToString()),
        Col("Active", e => e.IsActive),
        Col("Created", e => e.CreatedLocal),
        Col("Updated", e => e.UpdatedLocal),
    ];

    /// <summary>
    /// When applied to FeeCategories, this supplies RenderModes.InteractiveNoPrerender as the
    /// page's render mode through RenderModeAttribute.Mode.
    /// </summary>
    private sealed class NoPrerenderRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
    }
}
