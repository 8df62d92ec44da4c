/*
 * Lists, searches, exports and edits bank account records through an entry-screen base page,
 * building its form and grid in code with DevExpress components. Lookups load every bank-kind
 * ledger head and the ids of heads already linked to a bank account, and the two together filter
 * the ledger dropdown. On save, validation tidies the bank name and IFSC. A new record with no
 * head chosen then gets a new head in group 1200 with the next free numeric code, and both rows go
 * out in one SaveChanges that is retried on concurrency conflicts. Updates copy the record's
 * Active flag onto its linked head.
 */
using System.Linq.Expressions;

using Accounting.Data;
using Accounting.Models;

using Best.Controls;
using Best.Core.Components;
using Best.Core.Components.Entry;
using Best.Core.Components.Layout;
using Best.Core.Components.Pages;
using Best.Core.Entry;

using DevExpress.Blazor;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.EntityFrameworkCore;

namespace Best.Components.Pages.AccountingModule;

/// <summary>
/// Bank Accounts under Accounting Master. A bank account is the master
/// record; one ledger account head under Bank Accounts (group 1200) is
/// created behind it - automatically for a new bank account, by linking
/// for one that already exists.
/// </summary>
[Authorize(Policy = "PageAccess")]
[Route("/accounting/bank-accounts")]
[BankAccounts.NoPrerenderRenderMode]
public class BankAccounts : AccountingEntryPage<BankAccount>
{
    /// <summary>
    /// Filled by LoadLookupsAsync with the heads whose CashBankKind is Bank, ordered by code. It is
    /// the source list that HeadChoices filters.
    /// </summary>
    private List<AccountHead> bankHeads = new();
    /// <summary>
    /// Head ids linked to any bank account when the lookups loaded. A set keeps the Contains check
    /// in HeadChoices cheap for each head.
    /// </summary>
    private HashSet<int> usedHeadIds = new();

    // The serial number is left out: a blank one is assigned on save.
    private static readonly (string Path, string ElementId)[] ValidatedFields =
    {
        (nameof(BankAccount.BankName), "#bankNameInput"),
    };

    /// <summary>
    /// SaveNewAsync passes this key and the prefix below to SerialNumbers.NextAsync, so bank
    /// account serials come from their own sequence.
    /// </summary>
    protected override string SequenceKey => "BankAccount";
    protected override string SerialPrefix => "BA";
    protected override string EntityLabel => "bank account";

    protected override string? DisplayName(BankAccount entity) => entity.Display;

    /// <summary>
    /// The Ledger Account column reads the head through a null-conditional, so a row whose
    /// AccountHead is not loaded exports a blank instead of throwing.
    /// </summary>
    protected override IReadOnlyList<ExportColumn> ExportColumns { get; } = new[]
    {
        Col("Bank Account No", e => e.SerialNumber),
        Col("Bank", e => e.BankName),
        Col("Branch", e => e.Branch),
        Col("Account Number", e => e.AccountNumber),
        Col("IFSC", e => e.IfscCode),
        Col("Ledger Account", e => e.AccountHead?.Code),
        Col("Active", e => e.IsActive),
        Col("Created", e => e.CreatedLocal),
        Col("Updated", e => e.UpdatedLocal),
    };

    // A bank can be booked once, so heads already linked to another bank
    // account are hidden from the dropdown - but the selected head stays,
    // which keeps the editor valid when the entry itself is the one using it.
    private IEnumerable<AccountHead> HeadChoices =>
        bankHeads.Where(h => !usedHeadIds.Contains(h.Id) || h.Id == Entity.AccountHeadId);

    /// <summary>
    /// The three branches are checked in order. A disabled page shows only not-found content, a
    /// missing year shows a header with a banner, and only otherwise is the entry screen built.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Disabled)
        {
            builder.OpenComponent<NotFoundContent>(0);
            builder.CloseComponent();
            return;
        }

        // This branch uses sequence numbers 1-5 and the entry screen uses 10-16. The distinct
        // numbers let the renderer tell the branches apart when the page switches between them.
        if (NoYear)
        {
            builder.OpenComponent<PageHeader>(1);
            builder.AddComponentParameter(2, "Title", "Bank Accounts");
            builder.CloseComponent();
            builder.OpenComponent<AccountingHeaderBand>(3);
            builder.CloseComponent();
            builder.OpenComponent<YearBanner>(4);
            builder.AddComponentParameter(5, "Missing", true);
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<EntryScreen>(10);
        builder.AddComponentParameter(11, "Title", "Bank Accounts");
        // The screen calls back into this page through the interface to load, search and save.
        builder.AddComponentParameter(12, "Page", (IEntryScreen)this);
        // Only the bank name is listed, so it is the only field the screen checks and focuses by
        // element id.
        builder.AddComponentParameter(13, "ValidatedFields", ValidatedFields);
        builder.AddComponentParameter(14, "HeaderContent", (RenderFragment)(header =>
        {
            header.OpenComponent<AccountingHeaderBand>(0);
            header.CloseComponent();
        }));
        // Method groups are passed as fragments, so they run on each render and read the current
        // Entity.
        builder.AddComponentParameter(15, "Fields", (RenderFragment)BuildFields);
        builder.AddComponentParameter(16, "Columns", (RenderFragment)BuildColumns);
        builder.CloseComponent();
    }

    private void BuildFields(RenderTreeBuilder builder)
    {
        builder.OpenComponent<YearBanner>(0);
        builder.AddComponentParameter(1, "Info", YearInfo);
        builder.CloseComponent();

        builder.OpenComponent<DxFormLayout>(2);
        builder.AddComponentParameter(3, "CssClass", "w-100 floating-form");
        builder.AddComponentParameter(4, "CaptionPosition", CaptionPosition.Vertical);
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)BuildFormItems);
        builder.CloseComponent();
    }

    private void BuildFormItems(RenderTreeBuilder builder)
    {
        // The same getter feeds both the shown text and the expression, so edits write straight to
        // Entity.SerialNumber.
        AddFormItem(builder, 0, "Bank Account No", 4,
            TextBox(SerialInputId, "#auto on save - or type one + Enter to open it", null,
                () => Entity.SerialNumber, v => Entity.SerialNumber = v, () => Entity.SerialNumber));

        // The ValidationMessage is bound to the same BankName expression as the box, so any error
        // for that property shows beneath it.
        AddFormItem(builder, 1, "Bank", 4, item =>
        {
            item.AddContent(0, TextBox("bankNameInput", "#e.g. State Bank of India", "required-field",
                () => Entity.BankName, v => Entity.BankName = v, () => Entity.BankName));
            item.OpenComponent<ValidationMessage<string>>(1);
            item.AddComponentParameter(2, "For", (Expression<Func<string>>)(() => Entity.BankName));
            item.CloseComponent();
        });

        AddFormItem(builder, 2, "Branch", 4,
            TextBox("bankBranchInput", "#branch or town", null,
                () => Entity.Branch, v => Entity.Branch = v, () => Entity.Branch));

        AddFormItem(builder, 3, "Account Number", 4,
            TextBox("bankAccountNumberInput", "#as on the passbook", null,
                () => Entity.AccountNumber, v => Entity.AccountNumber = v, () => Entity.AccountNumber));

        // Any case may be typed here, because ValidateEntityAsync upper-cases the code on save.
        AddFormItem(builder, 4, "IFSC", 3,
            TextBox("bankIfscInput", "#11 characters", null,
                () => Entity.IfscCode, v => Entity.IfscCode = v, () => Entity.IfscCode));

        // The combo is disabled while editing, so a head is chosen only for a new record.
        // AccountHeadId 0 means none was chosen, and SaveNewAsync then creates one.
        AddFormItem(builder, 5, "Ledger Account", 5, item =>
        {
            item.OpenComponent<DxComboBox<AccountHead, int>>(0);
            item.AddComponentParameter(1, "Data", HeadChoices);
            item.AddComponentParameter(2, "TextFieldName", "Display");
            item.AddComponentParameter(3, "ValueFieldName", "Id");
            item.AddComponentParameter(4, "InputId", "bankHeadInput");
            item.AddComponentParameter(5, "NullText", "#empty - one is created on save");
            item.AddComponentParameter(6, "Enabled", !IsEditing);
            item.AddComponentParameter(7, "SearchMode", ListSearchMode.AutoSearch);
            // Exact-match parsing with a starts-with filter narrows the list to heads whose
            // display text begins with what was typed.
            item.AddComponentParameter(8, "SearchTextParseMode", ListSearchTextParseMode.ExactMatch);
            item.AddComponentParameter(9, "SearchFilterCondition", ListSearchFilterCondition.StartsWith);
            item.AddComponentParameter(10, "Value", Entity.AccountHeadId);
            item.AddComponentParameter(11, "ValueChanged", EventCallback.Factory.Create<int>(this, v => Entity.AccountHeadId = v));
            item.AddComponentParameter(12, "ValueExpression", (Expression<Func<int>>)(() => Entity.AccountHeadId));
            item.CloseComponent();
        });

        // With no caption and a span of 12, the Active check box takes a full row.
        AddFormItem(builder, 6, null, 12, item =>
        {
            item.OpenComponent<DxCheckBox<bool>>(0);
            item.AddComponentParameter(1, "LabelPosition", LabelPosition.Left);
            item.AddComponentParameter(2, "Checked", Entity.IsActive);
            item.AddComponentParameter(3, "CheckedChanged", EventCallback.Factory.Create<bool>(this, v => Entity.IsActive = v));
            item.AddComponentParameter(4, "CheckedExpression", (Expression<Func<bool>>)(() => Entity.IsActive));
            item.AddComponentParameter(5, "ChildContent", (RenderFragment)(label => label.AddContent(0, "Active")));
            item.CloseComponent();
        });
    }

    /// <summary>
    /// Each item opens its own region, so the fixed inner sequence numbers 0-3 never clash with
    /// those of the other items. The ChildContent context argument is ignored.
    /// </summary>
    private static void AddFormItem(RenderTreeBuilder builder, int sequence, string? caption, int colSpanMd, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<DxFormLayoutItem>(0);
        // Without a caption parameter the layout item renders with no caption.
        if (caption is not null)
        {
            builder.AddComponentParameter(1, "Caption", caption);
        }
        builder.AddComponentParameter(2, "ColSpanMd", colSpanMd);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment<object>)(_ => content));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// The fragment calls getText only when it renders, so the box shows the value at render time,
    /// not when TextBox was called.
    /// </summary>
    private RenderFragment TextBox(string inputId, string nullText, string? cssClass,
        Func<string> getText, Action<string> setText, Expression<Func<string>> textExpression) => builder =>
    {
        builder.OpenComponent<DxTextBox>(0);
        builder.AddComponentParameter(1, "InputId", inputId);
        if (cssClass is not null)
        {
            builder.AddComponentParameter(2, "CssClass", cssClass);
        }
        builder.AddComponentParameter(3, "NullText", nullText);
        builder.AddComponentParameter(4, "Text", getText());
        // Creating the callback with this as receiver makes the page re-render after setText runs.
        builder.AddComponentParameter(5, "TextChanged", EventCallback.Factory.Create<string>(this, setText));
        builder.AddComponentParameter(6, "TextExpression", textExpression);
        builder.CloseComponent();
    };

    /// <summary>
    /// Field names are plain strings and must match BankAccount members. "AccountHead.Code" depends
    /// on the Include in Query.
    /// </summary>
    private static void BuildColumns(RenderTreeBuilder builder)
    {
        AddColumn(builder, 0, "SerialNumber", "Bank Account No", "135px");

        builder.OpenComponent<DxGridDataColumn>(1);
        builder.AddComponentParameter(2, "FieldName", "BankName");
        builder.AddComponentParameter(3, "Caption", "Bank");
        // Bank has a minimum width instead of a fixed one, unlike the columns added through
        // AddColumn.
        builder.AddComponentParameter(4, "MinWidth", 110);
        builder.CloseComponent();

        AddColumn(builder, 5, "Branch", null, "120px");
        AddColumn(builder, 6, "AccountNumber", "Account Number", "140px");
        AddColumn(builder, 7, "IfscCode", "IFSC", "110px");
        AddColumn(builder, 8, "AccountHead.Code", "Ledger Account", "120px");

        builder.OpenComponent<ActiveColumn>(9);
        builder.AddComponentParameter(10, "Width", "70px");
        builder.CloseComponent();

        builder.OpenComponent<AuditColumns>(11);
        builder.CloseComponent();

        // This last column has no FieldName and sorting is turned off, so it binds no data of its
        // own.
        builder.OpenComponent<DxGridDataColumn>(12);
        builder.AddComponentParameter(13, "Caption", " ");
        builder.AddComponentParameter(14, "Width", "64px");
        builder.AddComponentParameter(15, "AllowSort", (bool?)false);
        builder.CloseComponent();
    }

    /// <summary>
    /// Like AddFormItem, a region isolates the inner sequence numbers. A null caption leaves the
    /// column's default caption in place.
    /// </summary>
    private static void AddColumn(RenderTreeBuilder builder, int sequence, string fieldName, string? caption, string width)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<DxGridDataColumn>(0);
        builder.AddComponentParameter(1, "FieldName", fieldName);
        if (caption is not null)
        {
            builder.AddComponentParameter(2, "Caption", caption);
        }
        builder.AddComponentParameter(3, "Width", width);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Both queries use AsNoTracking because the results only feed the dropdown filter.
    /// </summary>
    protected override async Task LoadLookupsAsync(AccountingDbContext context)
    {
        // Every bank head, ordered by code.
        bankHeads = await context.AccountHeads
            .AsNoTracking()
            .Where(h => h.CashBankKind == CashBankKind.Bank)
            .OrderBy(h => h.Code)
            .ToListAsync();

        // This includes the edited record's own head. HeadChoices keeps Entity.AccountHeadId for
        // that reason, otherwise the current head would vanish from its own dropdown.
        var used = await context.BankAccounts
            .AsNoTracking()
            .Select(b => b.AccountHeadId)
            .ToListAsync();

        usedHeadIds = used.ToHashSet();
    }

    // Trims the bank name and upper-cases the IFSC code, or clears it when blank.
    protected override Task<bool> ValidateEntityAsync()
    {
        // A null name becomes an empty string, so later code never sees null here.
        Entity.BankName = Entity.BankName?.Trim() ?? string.Empty;
        // For example, " abcd0123456 " becomes "ABCD0123456", and a blank or whitespace-only value
        // becomes null.
        Entity.IfscCode = string.IsNullOrWhiteSpace(Entity.IfscCode)
            ? null
            : Entity.IfscCode.Trim().ToUpperInvariant();

        // Only normalising happens here, so this step always reports success.
        return Task.FromResult(true);
    }

    // When the record is left without a bank account head, one is created
    // first. A concurrency failure is retried with a fresh context.
    protected override async Task SaveNewAsync(BankAccount entity)
    {
        // Attempts 1 to 4 may be retried. On attempt 5 the when filter is false, so that conflict
        // propagates to the caller.
        const int maxAttempts = 5;

        for (var attempt = 1; ; attempt++)
        {
            // Each attempt gets a new context that is disposed at the end of the iteration, so
            // nothing tracked by a failed attempt carries over.
            await using var context = await DbFactory.CreateDbContextAsync();

            if (entity.AccountHeadId == 0)
            {
                // With no group 1200 no head can be placed, so the save stops with an exception
                // instead of inserting a bank account without a head.
                var bankGroup = await context.AccountGroups
                    .FirstOrDefaultAsync(g => g.Code == "1200")
                    ?? throw new InvalidOperationException(
                        "The Bank Accounts group (code 1200) is missing from the chart of accounts.");

                // The head name is the bank account's Display cut to 100 characters. A
                // 120-character display keeps its first 100.
                var head = new AccountHead
                {
                    Code = await NextHeadCodeAsync(context, bankGroup),
                    Name = entity.Display.Length > 100 ? entity.Display[..100] : entity.Display,
                    AccountGroupId = bankGroup.Id,
                    CashBankKind = CashBankKind.Bank,
                    SerialNumber = await Best.Core.Entry.SerialNumbers.NextAsync(context, nameof(AccountHead), "AH"),
                };

                context.AccountHeads.Add(head);
                // Setting the navigation instead of the id lets EF insert the head first and fill
                // in the foreign key within the same SaveChanges.
                entity.AccountHead = head;
            }

            // A serial is drawn on every attempt and replaces whatever the entity held, including
            // any typed value.
            entity.SerialNumber = await Best.Core.Entry.SerialNumbers.NextAsync(context, SequenceKey, SerialPrefix);
            context.BankAccounts.Add(entity);

            try
            {
                await context.SaveChangesAsync();
                break;
            }
            catch (DbUpdateConcurrencyException) when (attempt < maxAttempts)
            {
                // Drop what the failed attempt attached before trying again.
                entity.AccountHead = null;
                // Resetting the key and navigation makes the next context add the entity as a new
                // row instead of seeing a key from the failed attempt.
                entity.Id = 0;
            }
        }
    }

    // The next free code in a group's numeric run (1201, 1202, ...).
    private static async Task<string> NextHeadCodeAsync(AccountingDbContext context, AccountGroup group)
    {
        // Only this group's codes are read. They are parsed in memory because they are stored as
        // strings.
        List<string> codes = await context.AccountHeads
            .Where(h => h.AccountGroupId == group.Id)
            .Select(h => h.Code)
            .ToListAsync();

        // A code that is not a number counts as 0, and an empty group gives 0 through
        // DefaultIfEmpty.
        int max = codes
            .Select(c => int.TryParse(c, out int n) ? n : 0)
            .DefaultIfEmpty(0)
            .Max();

        // Codes 1201 and 1205 give 1206. A group with no numeric codes starts at the group code
        // plus one, so 1200 gives 1201. A non-numeric group code starts at 1.
        int next = max > 0
            ? max + 1
            : (int.TryParse(group.Code, out int groupNumeric) ? groupNumeric + 1 : 1);

        // The check spans all heads, not just this group, so the code cannot collide with a head
        // elsewhere. Each step is one database round trip.
        while (await context.AccountHeads.AnyAsync(h => h.Code == next.ToString()))
        {
            next++;
        }

        return next.ToString();
    }

    // The linked head follows the bank account's Active flag.
    protected override async Task UpdateAsync(AccountingDbContext context, BankAccount entity)
    {
        // Update marks the entity and all its properties as modified.
        context.Update(entity);

        // The head is loaded tracked, so a changed IsActive is written by the next SaveChanges on
        // this context.
        var head = await context.AccountHeads
            .FirstOrDefaultAsync(h => h.Id == entity.AccountHeadId);

        // The head is written only when its flag differs, so an unchanged head adds no update.
        if (head is not null && head.IsActive != entity.IsActive)
        {
            head.IsActive = entity.IsActive;
        }
    }

    protected override IQueryable<BankAccount> ApplySearch(IQueryable<BankAccount> query, string text)
    {
        // Each of the five fields is matched against the same pattern, and a row is kept if any
        // one of them matches.
        string pattern = LikePattern(text);

        return query.Where(b =>
            EF.Functions.Like(b.SerialNumber, pattern) ||
            EF.Functions.Like(b.BankName, pattern) ||
            EF.Functions.Like(b.Branch, pattern) ||
            EF.Functions.Like(b.AccountNumber, pattern) ||
            EF.Functions.Like(b.IfscCode, pattern));
    }

    /// <summary>
    /// AccountHead is included for the Ledger Account column and export. Records show newest first,
    /// with Id breaking ties on equal CreatedUtc.
    /// </summary>
    protected override IQueryable<BankAccount> Query(AccountingDbContext context) =>
        context.BankAccounts
            .Include(b => b.AccountHead)
            .OrderByDescending(b => b.CreatedUtc)
            .ThenByDescending(b => b.Id);

    /// <summary>
    /// Scalar fields are copied but the AccountHead navigation is not, so a clone carries only the
    /// head id.
    /// </summary>
    protected override BankAccount Clone(BankAccount source) => new()
    {
        Id = source.Id,
        SerialNumber = source.SerialNumber,
        CreatedUtc = source.CreatedUtc,
        CreatedBy = source.CreatedBy,
        UpdatedUtc = source.UpdatedUtc,
        UpdatedBy = source.UpdatedBy,
        BankName = source.BankName,
        Branch = source.Branch,
        AccountNumber = source.AccountNumber,
        IfscCode = source.IfscCode,
        AccountHeadId = source.AccountHeadId,
        IsActive = source.IsActive,
        LegacyId = source.LegacyId,
    };

    /// <summary>
    /// Serial and audit fields are left out, so the string changes only when an editable value
    /// changes. String.Join writes null values as empty text.
    /// </summary>
    protected override string Fingerprint(BankAccount e) =>
        string.Join('|', e.BankName, e.Branch, e.AccountNumber, e.IfscCode, e.AccountHeadId, e.IsActive);

    /// <summary>
    /// The page runs interactively without prerendering, which the attribute on the class applies.
    /// </summary>
    private sealed class NoPrerenderRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderModes.InteractiveNoPrerender;
    }
}
