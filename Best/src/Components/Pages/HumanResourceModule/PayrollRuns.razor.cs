/*
 * Runs the payroll run page: a list of runs and an edit form, both built in code on the HR entry
 * page base. A new run is created through PayrollService, and its id is kept in openAfterSave so
 * that the next OnLoadedAsync opens the run for editing. Header edits go through
 * UpdateHeaderAsync. Lines are handled by PayrollRunPanel, whose OnChanged callback copies the
 * run's fresh status into Entity and Original and then reloads the current list page. A finalised
 * run is locked: Locked disables its editors, and ValidateBeforeSaveAsync refuses the save by
 * checking the Original snapshot.
 */
using Accounting;
using Best.Controls;
using Best.Core.Components;
using Best.Core.Components.Entry;
using Best.Core.Components.Pages;
using Best.Core.Entry;
using Best.Payroll;
using DevExpress.Blazor;
using HumanResource.Data;
using HumanResource.Models;
using HumanResource.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System.Linq.Expressions;

namespace Best.Components.Pages.HumanResourceModule;

/// <summary>
/// Payroll runs - one pay month, calculated per employee, finalised, optionally posted to Accounting.
/// The edit view shows the run's header fields above its lines panel.
/// </summary>
[Authorize(Policy = "PageAccess")]
[Route("/human-resource/payroll")]
[PayrollRuns.NoPrerenderRenderMode]
public class PayrollRuns : HrEntryPage<PayrollRun>
{
    // Validation jumps to the working-days editor.
    private static readonly (string Property, string InputSelector)[] ValidatedFields =
    [
        (nameof(PayrollRun.WorkDaysPerWeek), "#payrollWorkDaysInput"),
    ];

    /// <summary>
    /// These four members feed the shared entry page: SequenceKey and SerialPrefix are for serial
    /// numbering, and EntityLabel and DisplayName give the text used in its messages.
    /// </summary>
    protected override string SequenceKey => "PayrollRun";
    protected override string SerialPrefix => "PR";
    protected override string EntityLabel => "payroll run";
    protected override string DisplayName(PayrollRun entity) => entity.PeriodLabel;

    /// <summary>Posting only exists with accounting wired - no engine/ledger means no Post button.</summary>
    private bool AccountingOn
    {
        get
        {
            // This is resolved again on every read, so the list's Accounting column and the
            // panel's AccountingEnabled flag follow whatever the service provider holds at render
            // time.
            AccountingFeature? feature = Services.GetService<AccountingFeature>();
            // Both conditions must hold: the feature is registered and Enabled, and a
            // PayrollAccountingService is registered. If either is missing, the result is false.
            return feature is { Enabled: true } && Services.GetService<PayrollAccountingService>() is not null;
        }
    }

    /// <summary>
    /// This is a one-shot handoff. SaveNewAsync sets it, and OnLoadedAsync clears it and opens that
    /// run. Null means nothing is waiting.
    /// </summary>
    private int? openAfterSave;     // creation: the new run opens for edit once the list reloads

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A disabled page renders only the not-found content and skips the entry screen
        // altogether.
        if (Disabled)
        {
            builder.OpenComponent<NotFoundContent>(0);
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<EntryScreen>(1);
        builder.AddComponentParameter(2, "Title", "Payroll");
        builder.AddComponentParameter(3, "Page", (IEntryScreen)this);
        builder.AddComponentParameter(4, "ValidatedFields", ValidatedFields);
        // The Fields and Columns fragments are separate builder scopes, but their sequence numbers
        // still run in one increasing series across the file.
        builder.AddAttribute(5, "Fields", (RenderFragment)BuildFields);
        builder.AddAttribute(88, "Columns", (RenderFragment)BuildColumns);
        builder.CloseComponent();
    }

    private void BuildFields(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxFormLayout>(6);
        builder.AddComponentParameter(7, "CssClass", "w-100 floating-form");
        builder.AddComponentParameter(8, "CaptionPosition", CaptionPosition.Horizontal);
        builder.AddAttribute(9, "ChildContent", (RenderFragment)BuildFormItems);
        builder.CloseComponent();

        // This help text appears under the form for both new and existing runs. It sits above the
        // lines panel, which only an existing run gets.
        builder.AddMarkupContent(83, "<p class=\"small text-muted mb-2\">Monthly pay is the rate in full; daily pay is the rate for each day worked; weekly pay is the rate for each week worked (days worked / working days per week). Present counts a day, Half day half. A change of working days or of the card-fee switch takes effect when the lines are recalculated.</p>");

        // The lines panel needs a saved run id, so a run that is still being created shows only
        // its header fields.
        if (IsEditing)
        {
            builder.OpenComponent<PayrollRunPanel>(84);
            builder.AddComponentParameter(85, "RunId", Entity.Id);
            builder.AddComponentParameter(86, "AccountingEnabled", AccountingOn);
            // The panel reports changes through this callback, which refreshes the run's status
            // and the list row.
            builder.AddComponentParameter(87, "OnChanged", EventCallback.Factory.Create(this, OnRunChangedAsync));
            builder.CloseComponent();
        }
    }

    private void BuildFormItems(RenderTreeBuilder builder)
    {
        // Each FormItem takes four sequence numbers, base through base+3, so the bases are spaced
        // at least four apart. For example, 10 uses 10 to 13 and the next item starts at 21.
        FormItem(builder, 10, "Payroll No", 3, editor =>
        {
            editor.OpenComponent<DxTextBox>(0);
            editor.AddComponentParameter(1, "InputId", SerialInputId);
            editor.AddComponentParameter(2, "NullText", "#auto on save - or type one + Enter to open it");
            editor.AddComponentParameter(3, "Text", Entity.SerialNumber);
            editor.AddComponentParameter(4, "TextChanged", EventCallback.Factory.Create<string>(this, value => Entity.SerialNumber = value));
            editor.AddComponentParameter(5, "TextExpression", (Expression<Func<string>>)(() => Entity.SerialNumber));
            editor.CloseComponent();
        });

        // Any date picked here is widened to its whole month by OnMonthChanged.
        FormItem(builder, 21, "Month (any day in it)", 3, editor =>
        {
            editor.OpenComponent<AppDateEdit<DateTime>>(0);
            editor.AddComponentParameter(1, "Date", Entity.PeriodStart);
            editor.AddComponentParameter(2, "DateChanged", EventCallback.Factory.Create<DateTime>(this, OnMonthChanged));
            editor.AddComponentParameter(3, "InputId", "payrollMonthInput");
            // The month cannot change once a run exists: UpdateAsync never sends the period, and
            // OnMonthChanged ignores edits in that case too.
            editor.AddComponentParameter(4, "ReadOnly", IsEditing);
            editor.CloseComponent();
        });

        FormItem(builder, 31, "Pay date", 3, editor =>
        {
            editor.OpenComponent<AppDateEdit<DateTime>>(0);
            editor.AddComponentParameter(1, "InputId", "payrollPayDateInput");
            editor.AddComponentParameter(2, "Enabled", !Locked);
            editor.AddComponentParameter(3, "Date", Entity.PayDate);
            editor.AddComponentParameter(4, "DateChanged", EventCallback.Factory.Create<DateTime>(this, value => Entity.PayDate = value));
            editor.AddComponentParameter(5, "DateExpression", (Expression<Func<DateTime>>)(() => Entity.PayDate));
            editor.CloseComponent();
        });

        // The spin limits of 1 to 7 match the range that ValidateBeforeSaveAsync enforces. The
        // input id is the selector that ValidatedFields jumps to.
        FormItem(builder, 42, "Working days per week", 3, editor =>
        {
            editor.OpenComponent<DxSpinEdit<int>>(0);
            editor.AddComponentParameter(1, "MinValue", 1);
            editor.AddComponentParameter(2, "MaxValue", 7);
            editor.AddComponentParameter(3, "ShowSpinButtons", false);
            editor.AddComponentParameter(4, "InputId", "payrollWorkDaysInput");
            editor.AddComponentParameter(5, "Enabled", !Locked);
            editor.AddComponentParameter(6, "Value", Entity.WorkDaysPerWeek);
            editor.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<int>(this, value => Entity.WorkDaysPerWeek = value));
            editor.AddComponentParameter(8, "ValueExpression", (Expression<Func<int>>)(() => Entity.WorkDaysPerWeek));
            editor.CloseComponent();

            // This shows data-annotation messages for WorkDaysPerWeek under the spin editor.
            editor.OpenComponent<ValidationMessage<int>>(9);
            editor.AddComponentParameter(10, "For", (Expression<Func<int>>)(() => Entity.WorkDaysPerWeek));
            editor.CloseComponent();
        });

        FormItem(builder, 59, "Notes", 8, editor =>
        {
            editor.OpenComponent<DxTextBox>(0);
            editor.AddComponentParameter(1, "InputId", "payrollNotesInput");
            editor.AddComponentParameter(2, "NullText", "#optional");
            editor.AddComponentParameter(3, "Enabled", !Locked);
            editor.AddComponentParameter(4, "Text", Entity.Notes);
            editor.AddComponentParameter(5, "TextChanged", EventCallback.Factory.Create<string>(this, value => Entity.Notes = value));
            editor.AddComponentParameter(6, "TextExpression", (Expression<Func<string>>)(() => Entity.Notes!));
            editor.CloseComponent();
        });

        // A null caption makes FormItem skip the Caption parameter, so the checkbox carries its
        // own label text instead.
        FormItem(builder, 71, null, 4, editor =>
        {
            editor.OpenComponent<DxCheckBox<bool>>(0);
            editor.AddComponentParameter(1, "LabelPosition", LabelPosition.Left);
            editor.AddComponentParameter(2, "Enabled", !Locked);
            editor.AddComponentParameter(3, "Checked", Entity.DeductCardFees);
            editor.AddComponentParameter(4, "CheckedChanged", EventCallback.Factory.Create<bool>(this, value => Entity.DeductCardFees = value));
            editor.AddComponentParameter(5, "CheckedExpression", (Expression<Func<bool>>)(() => Entity.DeductCardFees));
            editor.AddAttribute(6, "ChildContent", (RenderFragment)(label => label.AddContent(0, "Recover ID card replacement fees")));
            editor.CloseComponent();
        });
    }

    /// <summary>One form layout item: an optional caption, its width on medium screens and the editor inside.</summary>
    private static void FormItem(RenderTreeBuilder builder, int sequence, string? caption, int colSpanMd, RenderFragment editor)
    {
        builder.OpenComponent<DxFormLayoutItem>(sequence);
        // When the caption is null, sequence+1 is simply not used, and the remaining numbers stay
        // fixed.
        if (caption is not null) builder.AddComponentParameter(sequence + 1, "Caption", caption);
        builder.AddComponentParameter(sequence + 2, "ColSpanMd", colSpanMd);
        // The layout item's child content takes a context argument. It is ignored here and the
        // given editor fragment is returned as is.
        builder.AddAttribute(sequence + 3, "ChildContent", (RenderFragment<object>)(_ => editor));
        builder.CloseComponent();
    }

    private void BuildColumns(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DxGridDataColumn>(89);
        builder.AddComponentParameter(90, "FieldName", "SerialNumber");
        builder.AddComponentParameter(91, "Caption", "Payroll No");
        builder.AddComponentParameter(92, "Width", "115px");
        builder.CloseComponent();

        // There is no FieldName, so the template shows PeriodLabel for the month column.
        builder.OpenComponent<DxGridDataColumn>(94);
        builder.AddComponentParameter(95, "Caption", "Month");
        builder.AddComponentParameter(96, "Width", "140px");
        builder.AddAttribute(97, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context => cell =>
            cell.AddContent(0, ((PayrollRun)context.DataItem).PeriodLabel)));
        builder.CloseComponent();

        builder.OpenComponent<DateColumn>(100);
        builder.AddComponentParameter(101, "FieldName", "PayDate");
        builder.AddComponentParameter(102, "Caption", "Pay date");
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(104);
        builder.AddComponentParameter(105, "Caption", "Employees");
        builder.AddComponentParameter(106, "Width", "100px");
        builder.AddComponentParameter(107, "TextAlignment", GridTextAlignment.Right);
        // The count comes from the Lines collection, which Query loads with Include. Without that
        // Include, this column and the net-pay column would have no lines to count or sum.
        builder.AddAttribute(108, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context => cell =>
            cell.AddContent(0, ((PayrollRun)context.DataItem).Lines.Count)));
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(111);
        builder.AddComponentParameter(112, "Caption", "Net pay");
        builder.AddComponentParameter(113, "Width", "130px");
        builder.AddComponentParameter(114, "TextAlignment", GridTextAlignment.Right);
        builder.AddAttribute(115, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context => cell =>
            cell.AddContent(0, ((PayrollRun)context.DataItem).NetTotal.ToString("N2"))));
        builder.CloseComponent();

        builder.OpenComponent<DxGridDataColumn>(118);
        builder.AddComponentParameter(119, "FieldName", "Status");
        builder.AddComponentParameter(120, "Width", "110px");
        builder.AddAttribute(121, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context => cell =>
        {
            PayrollRun r = (PayrollRun)context.DataItem;
            cell.OpenComponent<StatusBadge>(0);
            // A finalised run gets the Ok tone and any other status gets Warn. The badge text and
            // the data-status attribute both carry the raw Status.
            cell.AddComponentParameter(1, "Tone", r.IsFinalised ? BadgeTone.Ok : BadgeTone.Warn);
            cell.AddComponentParameter(2, "data-status", r.Status);
            cell.AddAttribute(3, "ChildContent", (RenderFragment)(badge => badge.AddContent(0, r.Status)));
            cell.CloseComponent();
        }));
        builder.CloseComponent();

        // This column exists only while AccountingOn is true, matching the availability of the
        // Post button in the panel.
        if (AccountingOn)
        {
            builder.OpenComponent<DxGridDataColumn>(127);
            builder.AddComponentParameter(128, "Caption", "Accounting");
            builder.AddComponentParameter(129, "Width", "110px");
            builder.AddAttribute(130, "CellDisplayTemplate", (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context => cell =>
            {
                // A run that is not posted leaves this cell empty.
                if (((PayrollRun)context.DataItem).IsPosted)
                {
                    cell.OpenComponent<StatusBadge>(0);
                    cell.AddComponentParameter(1, "Tone", BadgeTone.Ok);
                    cell.AddComponentParameter(2, "data-status", "posted");
                    cell.AddComponentParameter(3, "Text", "Posted");
                    cell.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }

        builder.OpenComponent<AuditColumns>(135);
        builder.CloseComponent();

        // This last column has a blank caption and no field, and sorting is turned off.
        builder.OpenComponent<DxGridDataColumn>(137);
        builder.AddComponentParameter(138, "Caption", " ");
        builder.AddComponentParameter(139, "Width", "64px");
        builder.AddComponentParameter(140, "AllowSort", (bool?)false);
        builder.CloseComponent();
    }

    protected override async Task OnLoadedAsync(HumanResourceDbContext context)
    {
        // The value is cleared before the query, so a reload happens only once even if the run is
        // not found. In that case nothing opens.
        if (openAfterSave is int id)
        {
            openAfterSave = null;
            // No tracking is needed, because the entity is only handed to LoadForEdit for display
            // and editing.
            PayrollRun? run = await context.PayrollRuns.AsNoTracking().FirstOrDefaultAsync(r => r.Id == id);
            if (run is not null) LoadForEdit(run);
        }
    }

    /// <summary>
    /// A run that has not been saved is never locked. An existing run locks once it is finalised,
    /// which disables every header editor except the read-only month.
    /// </summary>
    private bool Locked => IsEditing && Entity.IsFinalised;

    protected override PayrollRun CreateNew()
    {
        (DateTime start, DateTime end) = PayrollCalculator.MonthOf(Today);
        // A new run covers the month of Today, and the pay date defaults to the period's last day.
        return new PayrollRun { PeriodStart = start, PeriodEnd = end, PayDate = end };
    }

    /// <summary>Picking any day of a month fills in the whole month, paid on its last day.</summary>
    private void OnMonthChanged(DateTime value)
    {
        // Existing runs keep their period; the month editor is read-only for them as well.
        if (IsEditing) return;
        (Entity.PeriodStart, Entity.PeriodEnd) = PayrollCalculator.MonthOf(value);
        // Changing the month resets the pay date to the new period end, which overwrites any pay
        // date typed earlier.
        Entity.PayDate = Entity.PeriodEnd;
    }

    protected override Task<bool> ValidateBeforeSaveAsync()
    {
        // This checks Original, the snapshot taken when the run was opened, rather than the edited
        // Entity. OnRunChangedAsync keeps that snapshot's status current, so a run finalised from
        // the panel is also refused here.
        if (IsEditing && Original?.IsFinalised == true)
        {
            ShowError($"Payroll run {Original.SerialNumber} is finalised and locked - nothing in it can change.");
            return Task.FromResult(false);
        }
        // Any value outside 1 to 7, such as 0 or 8, stops the save with a message. ValidatedFields
        // then points at the working-days input.
        if (Entity.WorkDaysPerWeek is < 1 or > 7)
        {
            ShowError("Working days per week must be between 1 and 7.");
            return Task.FromResult(false);
        }
        return Task.FromResult(true);
    }

    protected override async Task SaveNewAsync(PayrollRun entity)
    {
        try
        {
            // The service creates the run from the header values plus the signed-in user. Only the
            // period start is passed, not the period end.
            PayrollRun run = await Service<PayrollService>().CreateRunAsync(entity.PeriodStart, entity.PayDate,
                entity.WorkDaysPerWeek, entity.DeductCardFees, entity.Notes, SignedInUser, true);
            // Id and SerialNumber are copied back so the page's entity matches the stored run, and
            // the id is queued for reopening once the list reloads.
            entity.Id = run.Id;
            entity.SerialNumber = run.SerialNumber;
            openAfterSave = run.Id;
        }
        catch (PayrollException e)
        {
            // The payroll error becomes an InvalidOperationException that carries only its
            // message. The original exception type and stack trace are not kept.
            throw new InvalidOperationException(e.Message);
        }
    }

    protected override async Task UpdateAsync(HumanResourceDbContext context, PayrollRun entity)
    {
        // Only the editable header fields are sent: pay date, working days, card-fee switch and
        // notes. The period and the status stay as stored.
        try { await Service<PayrollService>().UpdateHeaderAsync(entity.Id, entity.PayDate, entity.WorkDaysPerWeek, entity.DeductCardFees, entity.Notes, SignedInUser); }
        catch (PayrollException e)
        {
            // This wraps the error the same way SaveNewAsync does, keeping only the message.
            throw new InvalidOperationException(e.Message);
        }
    }

    private async Task OnRunChangedAsync()   // the selected row and the list counts follow
    {
        // A new context with no tracking reads the status exactly as the panel's changes left it
        // in the store.
        await using HumanResourceDbContext context = await DbFactory.CreateDbContextAsync();
        PayrollRun? fresh = await context.PayrollRuns.AsNoTracking().FirstOrDefaultAsync(r => r.Id == Entity.Id);
        if (fresh is not null)
        {
            // Only the finalisation fields are copied, so header edits still in Entity are kept.
            Entity.Status = fresh.Status;
            Entity.FinalisedUtc = fresh.FinalisedUtc;
            Entity.FinalisedBy = fresh.FinalisedBy;
            // Updating Original keeps ValidateBeforeSaveAsync and the Locked check in step with a
            // run that was finalised after it was opened.
            if (Original is not null) Original.Status = fresh.Status;   // keep the open-time snapshot honest
        }
        // Reloading the current page refreshes the row's status, employee count and net total.
        // This also happens when the run was not found.
        await GoToPageAsync(PageIndex);
    }

    protected override IQueryable<PayrollRun> ApplySearch(IQueryable<PayrollRun> query, string text)
    {
        string pattern = LikePattern(text);
        // A run matches when the LIKE pattern hits either its serial number or its notes.
        return query.Where(r => EF.Functions.Like(r.SerialNumber, pattern) || EF.Functions.Like(r.Notes!, pattern));
    }

    /// <summary>
    /// The newest month is listed first, and runs in the same month are ordered by id, highest
    /// first.
    /// </summary>
    protected override IQueryable<PayrollRun> Query(HumanResourceDbContext context) => context.PayrollRuns
        .AsSplitQuery()              // two collections (lines + postings) - separate queries, not one product-sized join
        .Include(r => r.Lines)
        .Include(r => r.Postings)
        .OrderByDescending(r => r.PeriodStart)
        .ThenByDescending(r => r.Id);

    /// <summary>
    /// The copy holds the header fields only. Lines and Postings are not copied, so it serves as a
    /// header snapshot and not as a full run.
    /// </summary>
    protected override PayrollRun Clone(PayrollRun source) => new()
    {
        Id = source.Id,
        SerialNumber = source.SerialNumber,
        CreatedUtc = source.CreatedUtc,
        CreatedBy = source.CreatedBy,
        UpdatedUtc = source.UpdatedUtc,
        UpdatedBy = source.UpdatedBy,
        PeriodStart = source.PeriodStart,
        PeriodEnd = source.PeriodEnd,
        PayDate = source.PayDate,
        WorkDaysPerWeek = source.WorkDaysPerWeek,
        DeductCardFees = source.DeductCardFees,
        Status = source.Status,
        Notes = source.Notes,
        FinalisedUtc = source.FinalisedUtc,
        FinalisedBy = source.FinalisedBy,
    };

    /// <summary>
    /// Only the editable header values go into the fingerprint. Dates are cut to their Date part,
    /// so a change of time alone leaves it the same, and serial number and status are left out. For
    /// example, a start date, a pay date, 5 working days, card fees on and empty notes join into
    /// the two dates, "5", "True" and "" separated by bars.
    /// </summary>
    protected override string Fingerprint(PayrollRun e) => string.Join("|",
        e.PeriodStart.Date, e.PayDate.Date, e.WorkDaysPerWeek, e.DeductCardFees, e.Notes);

    /// <summary>
    /// The export uses the same loaded Lines as the grid for the employee count and net pay, and
    /// status is written as its enum name.
    /// </summary>
    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Payroll No", e => e.SerialNumber),
        Col("Month", e => e.PeriodLabel),
        Col("Pay date", e => e.PayDate),
        Col("Employees", e => e.Lines.Count),
        Col("Net pay", e => e.NetTotal),
        Col("Status", e => e.Status.ToString()),
        Col("Notes", e => e.Notes),
        Col("Created", e => e.CreatedLocal),
        Col("Updated", e => e.UpdatedLocal),
    ];

    /// <summary>Interactive rendering without prerendering.</summary>
    private sealed class NoPrerenderRenderModeAttribute : RenderModeAttribute
    {
        /// <summary>
        /// The page runs interactively with no server prerender pass.
        /// </summary>
        public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
    }
}
