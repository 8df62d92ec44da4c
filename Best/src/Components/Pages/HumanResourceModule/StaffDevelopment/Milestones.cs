/*
 * A Blazor entry page for milestone records, built on DevelopmentEntryPage<Milestone>, renders an
 * EntryScreen from hand-built render trees: form fields bound to Entity and grid columns for the
 * record list. If Disabled is set, only NotFoundContent is rendered. Before a save, the code and
 * name are trimmed, the code is uppercased, and the database is checked so that no other milestone
 * has the same code. Search matches a LIKE pattern against code, name and message, and the list
 * shows the newest records first. Clone, Fingerprint and ExportColumns each cover the milestone's
 * fields, and a nested attribute makes the page interactive without prerendering.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Best.Controls;
using Best.Core.Components.Entry;
using Best.Core.Components.Pages;
using Best.Core.Entry;
using DevExpress.Blazor;
using HumanResource.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;

namespace Best.Components.Pages.HumanResourceModule.StaffDevelopment;

/// <summary>Entry screen for staff-development milestones: a code, a name, the
/// years achieving it takes, the message shown when it is reached and a
/// description.</summary>
[Authorize(Policy = "PageAccess")]
[Route("/human-resource/milestones")]
[Milestones.NoPrerenderRenderMode]
public class Milestones : DevelopmentEntryPage<Milestone>
{
    /// <summary>Mandatory inputs — a milestone needs a code and a name.</summary>
    private static readonly (string, string)[] ValidatedFields =
    {
        ("Code", "#milestoneCodeInput"), ("Name", "#milestoneNameInput"),
    };

    protected override string SequenceKey => "Milestone";
    protected override string SerialPrefix => "MS";
    protected override string EntityLabel => "milestone";
    /// <summary>
    /// The record is named by its Name, not its Code.
    /// </summary>
    protected override string DisplayName(Milestone entity) => entity.Name;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A disabled page renders NotFoundContent and returns, so no form, grid or validation is
        // built.
        if (Disabled)
        {
            builder.OpenComponent<NotFoundContent>(0);
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<EntryScreen>(1);
        builder.AddComponentParameter(2, "Title", "Milestones");
        builder.AddComponentParameter(3, "Page", (IEntryScreen)this);
        // The selectors match the InputId values given to the Code and Name boxes,
        // "milestoneCodeInput" and "milestoneNameInput", with a leading '#'.
        builder.AddComponentParameter(4, "ValidatedFields", ValidatedFields);
        builder.AddAttribute(5, "Fields", (RenderFragment)(form =>
        {
            form.OpenComponent<DxFormLayout>(0);
            form.AddComponentParameter(1, "CssClass", "w-100 floating-form");
            form.AddComponentParameter(2, "CaptionPosition", CaptionPosition.Vertical);
            form.AddAttribute(3, "ChildContent", (RenderFragment)(items =>
            {
                // Each FormItem call opens its own region, so the inner sequence numbers 0–3 can
                // repeat across these seven calls without clashing.
                FormItem(items, 0, "Record No", 2, TextBox(SerialInputId, false, "#auto on save",
                    Entity.SerialNumber, v => Entity.SerialNumber = v, () => Entity.SerialNumber));
                FormItem(items, 1, "Code", 2, TextBox("milestoneCodeInput", true, "#e.g. M1",
                    Entity.Code, v => Entity.Code = v, () => Entity.Code));
                FormItem(items, 2, "Name", 6, TextBox("milestoneNameInput", true, "#e.g. Technical foundation",
                    Entity.Name, v => Entity.Name = v, () => Entity.Name));
                FormItem(items, 3, "Years", 2, YearsEditor());
                FormItem(items, 4, "Message", 12, TextBox("milestoneMessageInput", false, "#the line shown when it is reached",
                    Entity.Message, v => Entity.Message = v, () => Entity.Message));
                FormItem(items, 5, "Description", 12, DescriptionEditor());
                // A null caption makes FormItem skip the Caption parameter; the checkbox carries
                // its own "Active" label instead.
                FormItem(items, 6, null, 12, ActiveEditor());
            }));
            form.CloseComponent();
        }));
        builder.AddAttribute(6, "Columns", (RenderFragment)(columns =>
        {
            DataColumn(columns, 0, 0, "Code", width: "90px");
            DataColumn(columns, 1, 1, "Name", minWidth: 200);
            // "0.##" shows at most two decimals, so 1.5 displays as "1.5" and 2 as "2".
            DataColumn(columns, 2, 2, "Years", width: "80px", displayFormat: "0.##");
            DataColumn(columns, 3, 3, "Message", minWidth: 200);
            // ActiveColumn takes visible index 4, after the four data columns at 0–3; AuditColumns
            // is given no index.
            columns.OpenComponent<ActiveColumn>(4);
            columns.AddComponentParameter(5, "VisibleIndex", 4);
            columns.CloseComponent();
            columns.OpenComponent<AuditColumns>(6);
            columns.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private static void FormItem(RenderTreeBuilder builder, int sequence, string caption, int colSpan, RenderFragment content)
    {
        // The region gives each call a separate sequence space, keeping the fixed numbers below
        // distinct for render diffing.
        builder.OpenRegion(sequence);
        builder.OpenComponent<DxFormLayoutItem>(0);
        if (caption != null)
            builder.AddComponentParameter(1, "Caption", caption);
        builder.AddComponentParameter(2, "ColSpanMd", colSpan);
        // DxFormLayoutItem expects a RenderFragment<object>; the lambda ignores its context and
        // returns the prebuilt content.
        builder.AddAttribute(3, "ChildContent", (RenderFragment<object>)(_ => content));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>A text box; required ones are marked and show their validation message.</summary>
    private RenderFragment TextBox(string inputId, bool required, string nullText, string text,
        Action<string> setText, Expression<Func<string>> textExpression) => builder =>
    {
        builder.OpenComponent<DxTextBox>(0);
        builder.AddComponentParameter(1, "InputId", inputId);
        // Only required boxes get the "required-field" class and, after the box, a
        // ValidationMessage bound to the same expression.
        if (required)
            builder.AddComponentParameter(2, "CssClass", "required-field");
        builder.AddComponentParameter(3, "NullText", nullText);
        builder.AddComponentParameter(4, "Text", text);
        // Giving this as the receiver makes the page re-render after setText writes the new value
        // into Entity.
        builder.AddComponentParameter(5, "TextChanged", EventCallback.Factory.Create(this, setText));
        builder.AddComponentParameter(6, "TextExpression", textExpression);
        builder.CloseComponent();
        if (required)
        {
            builder.OpenComponent<ValidationMessage<string>>(7);
            builder.AddComponentParameter(8, "For", textExpression);
            builder.CloseComponent();
        }
    };

    /// <summary>Years from 0 to 20 in half-year steps.</summary>
    private RenderFragment YearsEditor() => builder =>
    {
        builder.OpenComponent<DxSpinEdit<decimal>>(0);
        builder.AddComponentParameter(1, "InputId", "milestoneYearsInput");
        // The spinner stays within 0 to 20 and steps by 0.5, so pressing up from 1.5 gives 2.0.
        builder.AddComponentParameter(2, "MinValue", 0m);
        builder.AddComponentParameter(3, "MaxValue", 20m);
        builder.AddComponentParameter(4, "Increment", 0.5m);
        builder.AddComponentParameter(5, "DisplayFormat", "0.##");
        builder.AddComponentParameter(6, "CssClass", "amount-field");
        builder.AddComponentParameter(7, "Value", Entity.Years);
        // The callback writes straight into Entity.Years, the same property the ValueExpression
        // names for validation.
        builder.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<decimal>(this, v => Entity.Years = v));
        builder.AddComponentParameter(9, "ValueExpression", (Expression<Func<decimal>>)(() => Entity.Years));
        builder.CloseComponent();
    };

    private RenderFragment DescriptionEditor() => builder =>
    {
        builder.OpenComponent<DxMemo>(0);
        builder.AddComponentParameter(1, "InputId", "milestoneDescriptionInput");
        builder.AddComponentParameter(2, "Rows", 3);
        builder.AddComponentParameter(3, "NullText", "#what the trainee must show to complete it");
        builder.AddComponentParameter(4, "Text", Entity.Description);
        builder.AddComponentParameter(5, "TextChanged", EventCallback.Factory.Create<string>(this, v => Entity.Description = v));
        builder.AddComponentParameter(6, "TextExpression", (Expression<Func<string>>)(() => Entity.Description));
        builder.CloseComponent();
    };

    private RenderFragment ActiveEditor() => builder =>
    {
        builder.OpenComponent<DxCheckBox<bool>>(0);
        builder.AddComponentParameter(1, "LabelPosition", LabelPosition.Left);
        builder.AddComponentParameter(2, "Checked", Entity.IsActive);
        builder.AddComponentParameter(3, "CheckedChanged", EventCallback.Factory.Create<bool>(this, v => Entity.IsActive = v));
        builder.AddComponentParameter(4, "CheckedExpression", (Expression<Func<bool>>)(() => Entity.IsActive));
        // The checkbox's child content is its label text, placed to the left of the box.
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(label => label.AddContent(0, "Active")));
        builder.CloseComponent();
    };

    private static void DataColumn(RenderTreeBuilder builder, int sequence, int visibleIndex, string fieldName,
        string width = null, int? minWidth = null, string displayFormat = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<DxGridDataColumn>(0);
        builder.AddComponentParameter(1, "VisibleIndex", visibleIndex);
        builder.AddComponentParameter(2, "FieldName", fieldName);
        // Optional settings are emitted only when supplied: Code gets a fixed width, while Name
        // and Message get only a minimum width.
        if (width != null)
            builder.AddComponentParameter(3, "Width", width);
        if (minWidth != null)
            builder.AddComponentParameter(4, "MinWidth", minWidth.Value);
        if (displayFormat != null)
            builder.AddComponentParameter(5, "DisplayFormat", displayFormat);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>Beyond the base checks, milestone codes stay unique and tidy, so
    /// trimmed and uppercase comparisons catch duplicates.</summary>
    protected override async Task<bool> ValidateBeforeSaveAsync()
    {
        // The code is normalised before the lookup, so " m1 " is stored and compared as "M1"; a
        // null code or name becomes an empty string.
        Entity.Code = Entity.Code?.Trim().ToUpperInvariant() ?? string.Empty;
        Entity.Name = Entity.Name?.Trim() ?? string.Empty;

        // A short-lived context is created just for this check and disposed when the method
        // returns.
        await using var context = await DbFactory.CreateDbContextAsync();
        // The m.Id != Entity.Id clause keeps a record being edited from matching its own row.
        var codeUsed = await context.Milestones.AnyAsync(m => m.Code == Entity.Code && m.Id != Entity.Id);
        if (codeUsed)
        {
            // On a duplicate, the error is shown and false stops the save; names are not checked
            // for uniqueness.
            ShowError($"The code {Entity.Code} is already used by another milestone.");
            return false;
        }

        return true;
    }

    protected override IQueryable<Milestone> ApplySearch(IQueryable<Milestone> query, string text)
    {
        // One pattern is built and applied to three columns with OR, so a match in any of code,
        // name or message keeps the row.
        var pattern = HrEntryPage<Milestone>.LikePattern(text);
        return query.Where(m => EF.Functions.Like(m.Code, pattern) || EF.Functions.Like(m.Name, pattern)
            || EF.Functions.Like(m.Message, pattern));
    }

    /// <summary>Most recent first.</summary>
    protected override IQueryable<Milestone> Query(HumanResource.Data.HumanResourceDbContext context) =>
        context.Milestones.OrderByDescending(m => m.CreatedUtc).ThenByDescending(m => m.Id);

    /// <summary>
    /// A new instance gets every field, including the serial and audit stamps, so edits to one
    /// object leave the other unchanged.
    /// </summary>
    protected override Milestone Clone(Milestone m) => new()
    {
        Id = m.Id, SerialNumber = m.SerialNumber, CreatedUtc = m.CreatedUtc, CreatedBy = m.CreatedBy,
        UpdatedUtc = m.UpdatedUtc, UpdatedBy = m.UpdatedBy,
        Code = m.Code, Name = m.Name, Years = m.Years, Message = m.Message,
        Description = m.Description, IsActive = m.IsActive,
    };

    /// <summary>
    /// Only the six editable fields are joined with '|', leaving out Id, serial and audit stamps.
    /// For example, Code "M1", Name "Basics", Years 1.5, null Message and Description, and active
    /// gives "M1|Basics|1.5|||True", with Years formatted in the current culture.
    /// </summary>
    protected override string Fingerprint(Milestone e) =>
        string.Join("|", e.Code, e.Name, e.Years, e.Message, e.Description, e.IsActive);

    /// <summary>
    /// Export columns follow this array's order; Years keeps its decimal value and Active exports
    /// IsActive.
    /// </summary>
    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } = new ExportColumn[]
    {
        Col("Code", e => e.Code),
        Col("Name", e => e.Name),
        Col("Years", e => e.Years),
        Col("Message", e => e.Message),
        Col("Description", e => e.Description),
        Col("Active", e => e.IsActive),
    };

    /// <summary>
    /// This private nested attribute is applied to Milestones itself, and its Mode returns the
    /// shared InteractiveNoPrerender render mode.
    /// </summary>
    private sealed class NoPrerenderRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => Best.Core.Components.RenderModes.InteractiveNoPrerender;
    }
}
