/*
 * Blazor entry page for stock locations, built in C# rather than markup on top of the generic
 * PosEntryPage base. BuildRenderTree gives an EntryScreen the page itself plus two fragments:
 * BuildFields draws the edit form through the small FormItem, TextBox, CheckBox and Validation
 * helpers, and BuildColumns draws the grid through Column. OnLoadedAsync fills the branch list for
 * the dropdown, and the grid query joins each location's branch for display. The save-related
 * overrides normalise and check the entity (ValidateBeforeSaveAsync), drop the branch navigation
 * (PrepareForSave) and clear the default flag from other locations (AfterSavedAsync).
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
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;
using PointOfSale.Data;
using PointOfSale.Models;

namespace Best.Components.Pages.PointOfSaleModule
{
    /// <summary>
    /// Stock locations (godowns/shops) maintenance. When "Default" is ticked on save, every other
    /// location stops being the default.
    /// </summary>
    [Authorize(Policy = "PageAccess")]
    [Route("/point-of-sale/locations")]
    [Locations.NoPrerenderRenderMode]
    public class Locations : PosEntryPage<StockLocation>
    {
        // The Branch dropdown's list, refreshed in OnLoadedAsync. Shows the active branches plus the
        // one the location is already pointing at, in code order.
        List<PosBranch> branches = new();
        /// <summary>
        /// Keeping the current branch even when it is inactive means an existing location still
        /// shows its branch in the combo instead of an empty pick.
        /// </summary>
        IEnumerable<PosBranch> BranchChoices
            => branches.Where(b => b.IsActive || b.Id == Entity.BranchId);

        // Required fields and the inputs that belong to them, handed to the entry screen.
        static readonly (string FieldName, string InputSelector)[] ValidatedFields =
        {
            ("Code", "#locationCodeInput"),
            ("Name", "#locationNameInput"),
        };

        /// <summary>
        /// Builds the whole page by hand; the sequence numbers here are fixed literals, so each
        /// component keeps the same position on every render.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // When the base page reports Disabled, only NotFoundContent is rendered and nothing
            // below runs.
            if (Disabled)
            {
                builder.OpenComponent<NotFoundContent>(0);
                builder.CloseComponent();
                return;
            }

            // The EntryScreen receives this page as IEntryScreen, the required-field list and two
            // fragments; the form comes from BuildFields and the grid columns from BuildColumns.
            builder.OpenComponent<EntryScreen>(1);
            builder.AddComponentParameter(2, "Title", "Locations");
            builder.AddComponentParameter(3, "Page", (IEntryScreen)this);
            builder.AddComponentParameter(4, "ValidatedFields", ValidatedFields);
            builder.AddComponentParameter(5, "Fields", (RenderFragment)BuildFields);
            builder.AddComponentParameter(6, "Columns", (RenderFragment)BuildColumns);
            builder.CloseComponent();
        }

        void BuildFields(RenderTreeBuilder builder)
        {
            builder.OpenComponent<DxFormLayout>(0);
            builder.AddComponentParameter(1, "CssClass", "w-100 floating-form");
            builder.AddComponentParameter(2, "CaptionPosition", CaptionPosition.Vertical);
            builder.AddComponentParameter(3, "ChildContent", (RenderFragment)BuildFieldItems);
            builder.CloseComponent();
        }

        void BuildFieldItems(RenderTreeBuilder builder)
        {
            // Sequence numbers step by 10 because FormItem uses seq to seq+3 for each item.
            FormItem(builder, 0, "Location No", 3, b =>
                TextBox(b, SerialInputId, null, "#auto on save - or type one + Enter to open it",
                    Entity.SerialNumber, v => Entity.SerialNumber = v, () => Entity.SerialNumber));

            FormItem(builder, 10, "Code", 3, b =>
            {
                // The id and the required-field class match the entry in ValidatedFields, which
                // ties this input to the Code field.
                TextBox(b, "locationCodeInput", "required-field", "#e.g. SHOP, GDN",
                    Entity.Code, v => Entity.Code = v, () => Entity.Code);
                // Sequence 10 keeps the message clear of the 0 to 6 used by TextBox inside the
                // same fragment.
                Validation(b, 10, () => Entity.Code);
            });

            FormItem(builder, 20, "Name", 6, b =>
            {
                TextBox(b, "locationNameInput", "required-field", "#e.g. Main shop, Godown",
                    Entity.Name, v => Entity.Name = v, () => Entity.Name);
                Validation(b, 10, () => Entity.Name);
            });

            FormItem(builder, 30, "Address", 6, b =>
                TextBox(b, "locationAddressInput", null, "#where it is - optional",
                    Entity.Address, v => Entity.Address = v, () => Entity.Address));

            // The combo is bound to BranchIdOrZero, an int view of the nullable BranchId, and its
            // placeholder text changes with the common-yard tick.
            FormItem(builder, 40, "Branch", 6, b =>
            {
                b.OpenComponent<LookupComboBox<PosBranch>>(0);
                b.AddComponentParameter(1, "Data", BranchChoices);
                b.AddComponentParameter(2, "InputId", "locationBranchInput");
                b.AddComponentParameter(3, "CssClass", "");
                b.AddComponentParameter(4, "NullText", Entity.IsCommonYard
                    ? "#a common yard serves every branch"
                    : "#none - the business itself (Company Setup)");
                b.AddComponentParameter(5, "ItemLabel", "branch");
                b.AddComponentParameter(6, "ValidationEnabled", false);
                b.AddComponentParameter(7, "ClearButtonDisplayMode", DataEditorClearButtonDisplayMode.Auto);
                b.AddComponentParameter(8, "Value", Entity.BranchIdOrZero);
                b.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<int>(this, v => Entity.BranchIdOrZero = v));
                b.AddComponentParameter(10, "ValueExpression", (Expression<Func<int>>)(() => Entity.BranchIdOrZero));
                b.CloseComponent();
            });

            FormItem(builder, 50, null, 6, b =>
                CheckBox(b, Entity.IsDefault, v => Entity.IsDefault = v, () => Entity.IsDefault,
                    "Default location (bills and stock screens start here)"));

            FormItem(builder, 60, null, 6, b =>
                CheckBox(b, Entity.IsActive, v => Entity.IsActive = v, () => Entity.IsActive, "Active"));

            // This checkbox goes through SetCommonYard instead of a plain setter so that ticking
            // it also clears the branch pick; unlike CheckBox it passes no CheckedExpression.
            FormItem(builder, 70, null, 12, b =>
            {
                b.OpenComponent<DxCheckBox<bool>>(0);
                b.AddComponentParameter(1, "Checked", Entity.IsCommonYard);
                b.AddComponentParameter(2, "CheckedChanged", EventCallback.Factory.Create<bool>(this, on => SetCommonYard(on)));
                b.AddComponentParameter(3, "InputId", "locationCommonYardInput");
                b.AddComponentParameter(4, "ValidationEnabled", (bool?)false);
                b.AddComponentParameter(5, "LabelPosition", LabelPosition.Right);
                b.AddComponentParameter(6, "ChildContent", (RenderFragment)(c =>
                    c.AddContent(0, "Common stock yard - serves every branch (no branch of its own; Company Setup's GSTIN)")));
                b.CloseComponent();
            });
        }

        /// <summary>
        /// Branch and Default have no field name; their text comes from the display delegate, which
        /// turns sorting off for them in Column.
        /// </summary>
        void BuildColumns(RenderTreeBuilder builder)
        {
            Column(builder, 0, 0, "SerialNumber", "Location No", width: "120px");
            Column(builder, 10, 1, "Code", null, width: "110px");
            Column(builder, 20, 2, "Name", null, minWidth: 180);
            Column(builder, 30, 3, null, "Branch", width: "170px",
                display: l => l.IsCommonYard ? "Common stock yard" : l.Branch?.Name);
            Column(builder, 40, 4, "Address", null, minWidth: 200);
            Column(builder, 50, 5, null, "Default", width: "90px",
                display: l => l.IsDefault ? "Default" : "");

            builder.OpenComponent<ActiveColumn>(60);
            builder.CloseComponent();
            builder.OpenComponent<AuditColumns>(61);
            builder.CloseComponent();
        }

        /// <summary>
        /// Uses seq to seq+3, so callers space items 10 apart. A null caption leaves the item
        /// without a caption, as the checkbox rows do; the template ignores its context and returns
        /// the given content.
        /// </summary>
        static void FormItem(RenderTreeBuilder builder, int seq, string? caption, int colSpanMd, RenderFragment content)
        {
            builder.OpenComponent<DxFormLayoutItem>(seq);
            if (caption != null)
            {
                builder.AddComponentParameter(seq + 1, "Caption", caption);
            }
            builder.AddComponentParameter(seq + 2, "ColSpanMd", colSpanMd);
            builder.AddComponentParameter(seq + 3, "ChildContent", (RenderFragment<object>)(_ => content));
            builder.CloseComponent();
        }

        /// <summary>
        /// TextChanged writes the value back through setText, and TextExpression names the model
        /// property so validation messages can find it. The literal sequence numbers are fine
        /// because each call sits in its own fragment.
        /// </summary>
        void TextBox(RenderTreeBuilder builder, string inputId, string? cssClass, string nullText,
            string? text, Action<string> setText, Expression<Func<string>> textExpression)
        {
            builder.OpenComponent<DxTextBox>(0);
            builder.AddComponentParameter(1, "InputId", inputId);
            if (cssClass != null)
            {
                builder.AddComponentParameter(2, "CssClass", cssClass);
            }
            builder.AddComponentParameter(3, "NullText", nullText);
            builder.AddComponentParameter(4, "Text", text);
            builder.AddComponentParameter(5, "TextChanged", EventCallback.Factory.Create(this, setText));
            builder.AddComponentParameter(6, "TextExpression", textExpression);
            builder.CloseComponent();
        }

        /// <summary>
        /// Shows the validation message for the property named by the expression; seq and seq+1 are
        /// used.
        /// </summary>
        static void Validation(RenderTreeBuilder builder, int seq, Expression<Func<string>> field)
        {
            builder.OpenComponent<ValidationMessage<string>>(seq);
            builder.AddComponentParameter(seq + 1, "For", field);
            builder.CloseComponent();
        }

        /// <summary>
        /// Same pattern as TextBox for a boolean: the label is rendered as the checkbox's child
        /// content to its right.
        /// </summary>
        void CheckBox(RenderTreeBuilder builder, bool isChecked, Action<bool> setChecked,
            Expression<Func<bool>> checkedExpression, string label)
        {
            builder.OpenComponent<DxCheckBox<bool>>(0);
            builder.AddComponentParameter(1, "LabelPosition", LabelPosition.Right);
            builder.AddComponentParameter(2, "Checked", isChecked);
            builder.AddComponentParameter(3, "CheckedChanged", EventCallback.Factory.Create(this, setChecked));
            builder.AddComponentParameter(4, "CheckedExpression", checkedExpression);
            builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(c => c.AddContent(0, label)));
            builder.CloseComponent();
        }

        /// <summary>
        /// Uses seq to seq+7, which is why callers step by 10. With a display delegate the cell
        /// shows its result for the row, e.g. a common-yard row shows "Common stock yard" whatever
        /// its branch.
        /// </summary>
        static void Column(RenderTreeBuilder builder, int seq, int visibleIndex, string? fieldName, string? caption,
            string? width = null, int? minWidth = null, Func<StockLocation, string?>? display = null)
        {
            builder.OpenComponent<DxGridDataColumn>(seq);
            builder.AddComponentParameter(seq + 1, "VisibleIndex", visibleIndex);
            if (fieldName != null)
            {
                builder.AddComponentParameter(seq + 2, "FieldName", fieldName);
            }
            if (caption != null)
            {
                builder.AddComponentParameter(seq + 3, "Caption", caption);
            }
            if (width != null)
            {
                builder.AddComponentParameter(seq + 4, "Width", width);
            }
            if (minWidth != null)
            {
                builder.AddComponentParameter(seq + 5, "MinWidth", minWidth.Value);
            }
            if (display != null)
            {
                builder.AddComponentParameter(seq + 6, "AllowSort", (bool?)false);
                builder.AddComponentParameter(seq + 7, "CellDisplayTemplate",
                    (RenderFragment<GridDataColumnCellDisplayTemplateContext>)(context =>
                        cell => cell.AddContent(0, display((StockLocation)context.DataItem))));
            }
            builder.CloseComponent();
        }

        /// <summary>
        /// Loads every branch, inactive ones included, untracked and ordered by code; BranchChoices
        /// filters this list per entity.
        /// </summary>
        protected override async Task OnLoadedAsync(PointOfSaleDbContext context)
            => branches = await context.Branches.AsNoTracking().OrderBy(b => b.Code).ToListAsync();

        // Invariant mirrored on screen: a common yard belongs to no branch, so ticking it clears the
        // branch pick.
        void SetCommonYard(bool on)
        {
            // Unticking does not restore the earlier branch; BranchId stays null until one is
            // picked again.
            Entity.IsCommonYard = on;
            if (on)
            {
                Entity.BranchId = null;
            }
        }

        /// <summary>
        /// Fixed settings read by the base entry page for this entity.
        /// </summary>
        protected override string SequenceKey => "PosLocation";
        protected override string SerialPrefix => "LC";
        protected override string EntityLabel => "location";
        protected override string? DisplayName(StockLocation entity) => entity.Name;

        protected override async Task<bool> ValidateBeforeSaveAsync()
        {
            // Normalises before the checks, e.g. "  shop " becomes "SHOP" and a null name becomes
            // empty, so the duplicate test compares stored forms.
            Entity.Code = Entity.Code?.Trim().ToUpperInvariant() ?? string.Empty;
            Entity.Name = Entity.Name?.Trim() ?? string.Empty;

            // A separate short-lived context is used only for the uniqueness query.
            await using var context = await DbFactory.CreateDbContextAsync();

            // An empty code skips the lookup; the row's own Id is excluded so re-saving an
            // unchanged location does not match itself.
            if (Entity.Code.Length > 0
                && await context.StockLocations.AnyAsync(l => l.Code == Entity.Code && l.Id != Entity.Id))
            {
                ShowError($"The code {Entity.Code} is already used by another location.");
                return false;
            }

            // Without this check an inactive location could remain the default one.
            if (Entity.IsDefault && !Entity.IsActive)
            {
                ShowError("The default location must be active.");
                return false;
            }

            if (Entity.IsCommonYard)
            {
                Entity.BranchId = null; // the invariant again — nothing slips through here either
            }

            return true;
        }

        protected override async Task AfterSavedAsync(StockLocation entity, bool wasEditing)
        {
            // Saving a non-default location touches no other rows.
            if (!entity.IsDefault)
            {
                return;
            }

            await using var context = await DbFactory.CreateDbContextAsync();
            // Finds every other row still flagged default, e.g. with A default, saving B as
            // default returns A and the loop below sets A's flag to false.
            var previous = await context.StockLocations
                .Where(l => l.IsDefault && l.Id != entity.Id)
                .ToListAsync();
            // Nothing is saved or reloaded when no other default exists.
            if (previous.Count > 0)
            {
                previous.ForEach(l => l.IsDefault = false);
                await context.SaveChangesAsync();
                await ReloadAsync(); // refresh the grid so the previous default shows unset
            }
        }

        /// <summary>
        /// Matches the search pattern against serial number, code and name only; address and branch
        /// are not searched.
        /// </summary>
        protected override IQueryable<StockLocation> ApplySearch(IQueryable<StockLocation> query, string text)
        {
            var pattern = LikePattern(text);
            return query.Where(l => EF.Functions.Like(l.SerialNumber, pattern)
                || EF.Functions.Like(l.Code, pattern)
                || EF.Functions.Like(l.Name, pattern));
        }

        /// <summary>
        /// The Include loads the branch so the grid and export can show its name; rows are sorted
        /// by code.
        /// </summary>
        protected override IQueryable<StockLocation> Query(PointOfSaleDbContext context)
            => context.StockLocations.Include(l => l.Branch).OrderBy(l => l.Code);

        protected override void PrepareForSave(StockLocation entity)
        {
            base.PrepareForSave(entity);

            // The Branch object is navigated only for display; saving it as well would try to
            // re-insert the branch from the detached instance.
            entity.Branch = null;
        }

        /// <summary>
        /// Field-for-field copy of the entity, audit fields included; the Branch reference is
        /// shared rather than copied.
        /// </summary>
        protected override StockLocation Clone(StockLocation s) => new()
        {
            Id = s.Id,
            SerialNumber = s.SerialNumber,
            CreatedUtc = s.CreatedUtc,
            CreatedBy = s.CreatedBy,
            UpdatedUtc = s.UpdatedUtc,
            UpdatedBy = s.UpdatedBy,
            Code = s.Code,
            Name = s.Name,
            Address = s.Address,
            IsDefault = s.IsDefault,
            IsActive = s.IsActive,
            BranchId = s.BranchId,
            Branch = s.Branch, // display-only in the grid; PrepareForSave drops it at save
            IsCommonYard = s.IsCommonYard,
        };

        /// <summary>
        /// Joins the editable fields with "|", e.g. "SHOP|Main shop||True|True|3|False" for a null
        /// address; serial number and audit fields are not part of it, and a null BranchId gives an
        /// empty part.
        /// </summary>
        protected override string Fingerprint(StockLocation e)
            => $"{e.Code}|{e.Name}|{e.Address}|{e.IsDefault}|{e.IsActive}|{e.BranchId}|{e.IsCommonYard}";

        /// <summary>
        /// The Branch column uses the same rule as the grid, so common yards export as "Common
        /// stock yard" instead of a branch name.
        /// </summary>
        protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
        [
            Col("Location No", e => e.SerialNumber),
            Col("Code", e => e.Code),
            Col("Name", e => e.Name),
            Col("Address", e => e.Address),
            Col("Default", e => e.IsDefault),
            Col("Active", e => e.IsActive),
            Col("Branch", e => e.IsCommonYard ? "Common stock yard" : e.Branch?.Name),
            Col("Created", e => e.CreatedLocal),
            Col("Updated", e => e.UpdatedLocal),
        ];

        // The page runs interactively without prerendering.
        sealed class NoPrerenderRenderModeAttribute : RenderModeAttribute
        {
            /// <summary>
            /// Applied to the page through the Locations.NoPrerenderRenderMode attribute above the
            /// class.
            /// </summary>
            public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
        }
    }
}
