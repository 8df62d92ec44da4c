/*
 * Maintains cost centres on top of AccountingEntryPage, supplying its sequence key, serial prefix,
 * query, search, cloning, change fingerprint, validation and export columns. Before a save,
 * ValidateEntityAsync trims Code and Name, rejects a code that another row already holds and
 * refuses to deactivate a system cost centre being edited. IsSystemLocked applies the same system
 * rule to the form by disabling the Active checkbox and showing a note. Rendering has three
 * states: a not-found view when Disabled, a header with a missing-year banner when NoYear, and
 * otherwise an EntryScreen holding the form fields and grid columns.
 */
using Accounting.Models;
using DevExpress.Blazor;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;
using Best.Core.Components;
using Best.Core.Components.Entry;
using Best.Core.Components.Layout;
using Best.Core.Components.Pages;
using Best.Core.Entry;
using Best.Controls;
using System.Linq.Expressions;
using Accounting.Data;

namespace Best.Components.Pages.AccountingModule;

[Authorize(Policy = "PageAccess")]
[Route("/accounting/cost-centres")]
[CostCentres.NoPrerenderModeAttribute]
public class CostCentres: AccountingEntryPage<CostCentre>
{
    /// <summary>
    /// Overrides of AccountingEntryPage members; DisplayName returns Name, not Code or
    /// SerialNumber.
    /// </summary>
    protected override string SequenceKey => "CostCentre";
    protected override string SerialPrefix => "CC";
    protected override string EntityLabel => "cost centre";
    protected override string DisplayName(CostCentre entity) => entity.Name;

    /// <summary>
    /// True only while editing an existing record whose Original has IsSystem set; a new entry, or
    /// a null Original, gives false.
    /// </summary>
    private bool IsSystemLocked => IsEditing && (Original?.IsSystem ?? false);

    /// <summary>
    /// Pairs each validated field name with the CSS selector of its input; the selectors must match
    /// the InputId values given to the Code and Name text boxes in BuildRenderTree, so renaming one
    /// side means renaming the other.
    /// </summary>
    static readonly (string Field, string ElementSelector)[] ValidatedFields =
    {
        ("Code", "#centreCodeInput"),
        ("Name", "#centreNameInput"),
    };

    /// <summary>
    /// Returns false after showing an error when a rule fails, and true when both rules pass; it
    /// normalises Code and Name on Entity as a side effect even when it fails.
    /// </summary>
    protected override async Task<bool> ValidateEntityAsync()
    {
        // Trimming first lets the duplicate check compare stored form: " PHARM " is saved and
        // checked as "PHARM". A null becomes an empty string, so later code never sees null here.
        Entity.Code = Entity.Code?.Trim() ?? string.Empty;
        Entity.Name = Entity.Name?.Trim() ?? string.Empty;

        // A fresh context from the factory is used just for this check and disposed when the
        // method returns.
        await using AccountingDbContext context = await DbFactory.CreateDbContextAsync();
        // The Id filter excludes the record being edited, so saving a cost centre with its own
        // unchanged code does not count as a duplicate; the match runs in the database, so its
        // case rules come from the database.
        if (await context.CostCentres.AnyAsync(c => c.Code == Entity.Code && c.Id != Entity.Id))
        {
            ShowError($"The code {Entity.Code} is already used by another cost centre.");
            return false;
        }
        // Checks IsSystem on Original rather than on Entity, so the flag held in Original decides;
        // renaming still passes, only an inactive system record is rejected.
        if (IsEditing && Original is { IsSystem: true } && !Entity.IsActive)
        {
            ShowError("This cost centre came with the books - it can be renamed but not deactivated.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Builds one LIKE pattern from the search text and keeps rows where the serial number, code or
    /// name matches it; the three tests are OR'ed, so a hit on any one field is enough.
    /// </summary>
    protected override IQueryable<CostCentre> ApplySearch(IQueryable<CostCentre> query, string text)
    {
        string pattern = LikePattern(text);
        return query.Where(c => EF.Functions.Like(c.SerialNumber, pattern)
                             || EF.Functions.Like(c.Code, pattern)
                             || EF.Functions.Like(c.Name, pattern));
    }

    /// <summary>
    /// Newest first by creation time; Id descending breaks ties when two rows share a CreatedUtc,
    /// which keeps the order stable between loads.
    /// </summary>
    protected override IQueryable<CostCentre> Query(AccountingDbContext context) =>
        context.CostCentres.OrderByDescending(c => c.CreatedUtc).ThenByDescending(c => c.Id);

    /// <summary>
    /// Copies field by field into a new object; any CostCentre property not listed here is left at
    /// its default in the copy.
    /// </summary>
    protected override CostCentre Clone(CostCentre source) => new()
    {
        Id = source.Id,
        SerialNumber = source.SerialNumber,
        Code = source.Code,
        Name = source.Name,
        IsSystem = source.IsSystem,
        IsActive = source.IsActive,
        CreatedUtc = source.CreatedUtc,
        CreatedBy = source.CreatedBy,
        UpdatedUtc = source.UpdatedUtc,
        UpdatedBy = source.UpdatedBy,
    };

    /// <summary>
    /// Only Code, Name and IsActive go in, so the serial number and audit fields never change it;
    /// for example Code "PHARM", Name "Pharmacy", active gives "PHARM|Pharmacy|True".
    /// </summary>
    protected override string Fingerprint(CostCentre e) => string.Join('|', e.Code, e.Name, e.IsActive);

    /// <summary>
    /// Built once per page instance by the property initializer; the audit columns export
    /// CreatedLocal and UpdatedLocal rather than the UTC values.
    /// </summary>
    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
    [
        Col("Cost Centre No", e => e.SerialNumber),
        Col("Code", e => e.Code),
        Col("Name", e => e.Name),
        Col("Active", e => e.IsActive),
        Col("Created", e => e.CreatedLocal),
        Col("Updated", e => e.UpdatedLocal),
    ];

    /// <summary>
    /// The numbers passed to the builder are fixed sequence numbers that Blazor uses to match
    /// elements between renders, so each must stay tied to its own position.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        if (Disabled)
        {
            __builder.OpenComponent<NotFoundContent>(0);
            __builder.CloseComponent();
        }
        else if (NoYear)
        {
            __builder.OpenComponent<PageHeader>(1);
            __builder.AddComponentParameter(2, "Title", "Cost Centres");
            __builder.CloseComponent();
            __builder.AddMarkupContent(3, "\r\n    ");
            __builder.OpenComponent<AccountingHeaderBand>(4);
            __builder.CloseComponent();
            __builder.AddMarkupContent(5, "\r\n    ");
            __builder.OpenComponent<YearBanner>(6);
            __builder.AddComponentParameter(7, "Missing", true);
            __builder.CloseComponent();
        }
        else
        {
            __builder.OpenComponent<EntryScreen>(8);
            __builder.AddComponentParameter(9, "Title", "Cost Centres");
            // Hands the page itself to EntryScreen as IEntryScreen, together with the validated
            // field list.
            __builder.AddComponentParameter(10, "Page", (IEntryScreen)this);
            __builder.AddComponentParameter(11, "ValidatedFields", ValidatedFields);
            __builder.AddAttribute(12, "HeaderContent", (RenderFragment)(__builder2 =>
            {
                __builder2.OpenComponent<AccountingHeaderBand>(13);
                __builder2.CloseComponent();
            }));
            __builder.AddAttribute(14, "Fields", (RenderFragment)(__builder2 =>
            {
                // The banner gets YearInfo here, unlike the Missing form used when there is no
                // year.
                __builder2.OpenComponent<YearBanner>(15);
                __builder2.AddComponentParameter(16, "Info", YearInfo);
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(17, "\r\n            ");
                __builder2.OpenComponent<DxFormLayout>(18);
                __builder2.AddComponentParameter(19, "CssClass", "w-100 floating-form");
                __builder2.AddComponentParameter(20, "CaptionPosition", CaptionPosition.Horizontal);
                __builder2.AddAttribute(21, "ChildContent", (RenderFragment)(__builder3 =>
                {
                    __builder3.OpenComponent<DxFormLayoutItem>(22);
                    __builder3.AddComponentParameter(23, "Caption", "Cost Centre No");
                    __builder3.AddComponentParameter(24, "ColSpanMd", 4);
                    __builder3.AddAttribute(25, "ChildContent", (RenderFragment<object>)(context => __builder4 =>
                    {
                        __builder4.OpenComponent<DxTextBox>(26);
                        // The serial box binds directly to Entity.SerialNumber; its InputId comes
                        // from the base page rather than a literal.
                        __builder4.AddComponentParameter(27, "InputId", SerialInputId);
                        __builder4.AddComponentParameter(28, "NullText", "#auto on save - or type one + Enter to open it");
                        __builder4.AddComponentParameter(29, "Text", Entity.SerialNumber);
                        // TextChanged writes each edit straight into Entity, and TextExpression
                        // names the same property so form validation can tie messages to it.
                        __builder4.AddComponentParameter(30, "TextChanged", EventCallback.Factory.Create<string>(this, __value => Entity.SerialNumber = __value));
                        __builder4.AddComponentParameter(31, "TextExpression", (Expression<Func<string>>)(() => Entity.SerialNumber));
                        __builder4.CloseComponent();
                    }));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(32, "\r\n                ");
                    __builder3.OpenComponent<DxFormLayoutItem>(33);
                    __builder3.AddComponentParameter(34, "Caption", "Code");
                    __builder3.AddComponentParameter(35, "ColSpanMd", 3);
                    __builder3.AddAttribute(36, "ChildContent", (RenderFragment<object>)(context => __builder4 =>
                    {
                        __builder4.OpenComponent<DxTextBox>(37);
                        // This id must match "#centreCodeInput" in ValidatedFields.
                        __builder4.AddComponentParameter(38, "InputId", "centreCodeInput");
                        __builder4.AddComponentParameter(39, "CssClass", "required-field");
                        __builder4.AddComponentParameter(40, "NullText", "#e.g. PHARM");
                        __builder4.AddComponentParameter(41, "Text", Entity.Code);
                        __builder4.AddComponentParameter(42, "TextChanged", EventCallback.Factory.Create<string>(this, __value => Entity.Code = __value));
                        __builder4.AddComponentParameter(43, "TextExpression", (Expression<Func<string>>)(() => Entity.Code));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(44, "\r\n                    ");
                        // Shows validation messages keyed to Entity.Code, the same expression the
                        // text box reports through TextExpression.
                        __builder4.OpenComponent<ValidationMessage<string>>(45);
                        __builder4.AddComponentParameter(46, "For", (Expression<Func<string>>)(() => Entity.Code));
                        __builder4.CloseComponent();
                    }));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(47, "\r\n                ");
                    __builder3.OpenComponent<DxFormLayoutItem>(48);
                    __builder3.AddComponentParameter(49, "Caption", "Name");
                    __builder3.AddComponentParameter(50, "ColSpanMd", 5);
                    __builder3.AddAttribute(51, "ChildContent", (RenderFragment<object>)(context => __builder4 =>
                    {
                        __builder4.OpenComponent<DxTextBox>(52);
                        // This id must match "#centreNameInput" in ValidatedFields.
                        __builder4.AddComponentParameter(53, "InputId", "centreNameInput");
                        __builder4.AddComponentParameter(54, "CssClass", "required-field");
                        __builder4.AddComponentParameter(55, "NullText", "#e.g. Pharmacy");
                        __builder4.AddComponentParameter(56, "Text", Entity.Name);
                        __builder4.AddComponentParameter(57, "TextChanged", EventCallback.Factory.Create<string>(this, __value => Entity.Name = __value));
                        __builder4.AddComponentParameter(58, "TextExpression", (Expression<Func<string>>)(() => Entity.Name));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(59, "\r\n                    ");
                        __builder4.OpenComponent<ValidationMessage<string>>(60);
                        __builder4.AddComponentParameter(61, "For", (Expression<Func<string>>)(() => Entity.Name));
                        __builder4.CloseComponent();
                    }));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(62, "\r\n                ");
                    __builder3.OpenComponent<DxFormLayoutItem>(63);
                    __builder3.AddComponentParameter(64, "ColSpanMd", 12);
                    __builder3.AddAttribute(65, "ChildContent", (RenderFragment<object>)(context => __builder4 =>
                    {
                        __builder4.OpenComponent<DxCheckBox<bool>>(66);
                        // Disabled only for a system cost centre being edited; the same rule is
                        // enforced again in ValidateEntityAsync.
                        __builder4.AddComponentParameter(67, "Enabled", !IsSystemLocked);
                        __builder4.AddComponentParameter(68, "LabelPosition", LabelPosition.After);
                        __builder4.AddComponentParameter(69, "Checked", Entity.IsActive);
                        __builder4.AddComponentParameter(70, "CheckedChanged", EventCallback.Factory.Create<bool>(this, __value => Entity.IsActive = __value));
                        __builder4.AddComponentParameter(71, "CheckedExpression", (Expression<Func<bool>>)(() => Entity.IsActive));
                        __builder4.AddAttribute(72, "ChildContent", (RenderFragment)(__builder5 =>
                        {
                            __builder5.AddContent(73, "Active");
                        }));
                        __builder4.CloseComponent();
                    }));
                    __builder3.CloseComponent();
                }));
                __builder2.CloseComponent();
                // The note appears below the form only under the same condition that disables the
                // Active checkbox.
                if (IsSystemLocked)
                {
                    __builder2.AddMarkupContent(74, "<p class=\"text-muted small\">This cost centre came with the books: it can be renamed but not deactivated.</p>");
                }
            }));
            // Grid columns: serial, code and name bind by FieldName, while the active and audit
            // columns come from shared components.
            __builder.AddAttribute(75, "Columns", (RenderFragment)(__builder2 =>
            {
                __builder2.OpenComponent<DxGridDataColumn>(76);
                __builder2.AddComponentParameter(77, "FieldName", "SerialNumber");
                __builder2.AddComponentParameter(78, "Caption", "Cost Centre No");
                __builder2.AddComponentParameter(79, "Width", "130px");
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(80, "\r\n            ");
                __builder2.OpenComponent<DxGridDataColumn>(81);
                __builder2.AddComponentParameter(82, "FieldName", "Code");
                __builder2.AddComponentParameter(83, "Width", "110px");
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(84, "\r\n            ");
                __builder2.OpenComponent<DxGridDataColumn>(85);
                __builder2.AddComponentParameter(86, "FieldName", "Name");
                __builder2.AddComponentParameter(87, "MinWidth", 180);
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(88, "\r\n            ");
                __builder2.OpenComponent<ActiveColumn>(89);
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(90, "\r\n            ");
                __builder2.OpenComponent<AuditColumns>(91);
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(92, "\r\n            ");
                // A blank-captioned, fixed-width column with sorting turned off and no FieldName
                // bound.
                __builder2.OpenComponent<DxGridDataColumn>(93);
                __builder2.AddComponentParameter(94, "Caption", " ");
                __builder2.AddComponentParameter(95, "Width", "64px");
                __builder2.AddComponentParameter(96, "AllowSort", (bool?)false);
                __builder2.CloseComponent();
            }));
            __builder.CloseComponent();
        }
    }

    /// <summary>
    /// Private and nested, so this render mode applies to this page alone.
    /// </summary>
    private sealed class NoPrerenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
    }
}
