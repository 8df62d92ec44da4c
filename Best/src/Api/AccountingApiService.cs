/*
 * Serves the accounting ledger's HTTP operations over groups, accounts, bank accounts, cost
 * centres and vouchers, turning request records into stored rows and rows back into response
 * records. Each method opens its own short-lived ledger context from the factory. Most creates
 * follow the same order: check that a financial year exists, replay an earlier creation by
 * idempotency key, copy and check the request, then number and store the row. Updates share one
 * path that checks the row's version stamp before saving. Vouchers are built by VoucherBuilder and
 * stored only through PostingService. Any PostingException problems are turned into field errors.
 */
using System.ComponentModel.DataAnnotations;
using Accounting.Data;
using Accounting.Models;
using Accounting.Services;
using Best.Api.Contracts;
using Best.Core.Entry;
using Contracting.Data;
using Contracting.Models;
using Voucher = Accounting.Models.Voucher;
using VoucherType = Accounting.Models.VoucherType;
using Microsoft.EntityFrameworkCore;

namespace Best.Api;

/// <summary>
/// The accounts ledger exposed over HTTP: the groups and accounts of the chart, the bank accounts, the cost centres and
/// the voucher books.
/// </summary>
public sealed class AccountingApiService
{
    /// <summary>
    /// Factory for the ledger database; every method creates and disposes its own context rather
    /// than holding one across calls.
    /// </summary>
    private readonly IDbContextFactory<AccountingDbContext> _books;
    private readonly PostingService _posting;
    private readonly IFinancialYearContext _years;
    /// <summary>
    /// Optional; while it is null, idempotency is off: ReplayIdAsync finds nothing and NoteKeyAsync
    /// records nothing.
    /// </summary>
    private readonly IDbContextFactory<ContractingDbContext> _keys;
    /// <summary>
    /// Optional; when it is null, User and the recorded client address are both null.
    /// </summary>
    private readonly ApiCallContext _call;

    /// <summary>An idempotency key longer than this is not recorded.</summary>
    private const int MaxKeyLength = 64;

    /// <summary>
    /// Only the ledger factory, the posting service and the year context are required; the key
    /// store and call context default to null.
    /// </summary>
    public AccountingApiService(IDbContextFactory<AccountingDbContext> books, PostingService posting, IFinancialYearContext years, IDbContextFactory<ContractingDbContext> keys = null, ApiCallContext call = null)
    {
        _books = books;
        _posting = posting;
        _years = years;
        _keys = keys;
        _call = call;
    }

    // ---------------------------------------------------------------- shared rules

    /// <summary>Marks a stored time as UTC.</summary>
    private static DateTime AsUtc(DateTime value) => DateTime.SpecifyKind(value, DateTimeKind.Utc);

    /// <summary>
    /// Nullable overload: null stays null, and any value is marked UTC through the overload above.
    /// </summary>
    private static DateTime? AsUtc(DateTime? value) => value is { } v ? AsUtc(v) : null;

    /// <summary>
    /// Null, empty or whitespace-only text becomes null; anything else is trimmed, so "  AB "
    /// becomes "AB".
    /// </summary>
    private static string Clean(string text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    /// <summary>The calling user, when known.</summary>
    private string User => _call?.UserName;

    /// <summary>Runs the model's attributes. Cross-record problems are added to the same collection by the caller.</summary>
    private static void Validate(object model, ApiErrors errors)
    {
        // Collects every attribute failure on the model, because validateAllProperties is true,
        // instead of only the required-field failures.
        var found = new List<ValidationResult>();
        Validator.TryValidateObject(model, new ValidationContext(model), found, validateAllProperties: true);
        foreach (var result in found)
        {
            // A failure that names no member is recorded once under the empty key. A failure
            // naming two members is recorded once under each of them.
            foreach (var member in result.MemberNames.DefaultIfEmpty(string.Empty))
            {
                errors.Add(member, result.ErrorMessage ?? "The value is not valid.");
            }
        }
    }

    /// <summary>
    /// Blank input gives the fallback with no error. Parsing ignores case and surrounding spaces.
    /// Enum.IsDefined rejects numeric text such as "99", which TryParse alone would accept. A bad
    /// value records an error listing the valid names but still returns the fallback, so the caller
    /// can go on collecting other errors.
    /// </summary>
    private static TEnum ParseChoice<TEnum>(string value, string field, ApiErrors errors, TEnum fallback)
        where TEnum : struct, Enum
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        if (Enum.TryParse<TEnum>(value.Trim(), ignoreCase: true, out var parsed) && Enum.IsDefined(parsed))
        {
            return parsed;
        }

        errors.Add(field, $"'{value}' is not one of: {string.Join(", ", Enum.GetNames<TEnum>())}.");
        return fallback;
    }

    // ---------------------------------------------------------------- outcomes & paging

    private static ApiOutcome<T> Invalid<T>(ApiErrors errors) => new(default, ApiStatus.Invalid, errors.ToDictionary());

    /// <summary>
    /// Shortcut for a single problem on one field; the empty string is used as the field for
    /// problems with the whole request.
    /// </summary>
    private static ApiOutcome<T> Invalid<T>(string field, string message)
    {
        var errors = new ApiErrors();
        errors.Add(field, message);
        return Invalid<T>(errors);
    }

    private static ApiOutcome<T> NotFound<T>() => new(default, ApiStatus.NotFound);

    private static ApiOutcome<T> Ok<T>(T value) => new(value, ApiStatus.Ok);

    /// <summary>
    /// Keeps the stored record's value, so a client whose version stamp is stale gets the current
    /// state along with the conflict.
    /// </summary>
    private static ApiOutcome<T> Conflict<T>(ApiOutcome<T> current) => new(current.Value, ApiStatus.Conflict);

    /// <summary>The concurrency stamp of a row.</summary>
    private static long VersionOf(SerialEntity entity) => RecordVersion.Of(entity.CreatedUtc, entity.UpdatedUtc);

    /// <summary>
    /// Shared paging for the list endpoints. Page defaults to 1 and cannot go below 1. Size
    /// defaults to 25 and is clamped to 1..100. For example, Page 3 with PageSize 20 skips 40 rows
    /// and takes 20, while PageSize 500 becomes 100. Rows come highest Id first.
    /// </summary>
    private static async Task<PagedResult<TDto>> PageAsync<TEntity, TDto>(IQueryable<TEntity> query, ListQuery paging, Func<TEntity, TDto> map)
        where TEntity : SerialEntity
    {
        if (paging.UpdatedSince is { } since)
        {
            // A row matches if it was created at or after the cutoff, or was updated at or after
            // it. Rows whose UpdatedUtc is null are judged by creation time alone.
            query = query.Where(e => e.CreatedUtc >= since || (e.UpdatedUtc != null && e.UpdatedUtc >= since));
        }

        var page = Math.Max(1, paging.Page ?? 1);
        var size = Math.Clamp(paging.PageSize ?? 25, 1, 100);
        // Taken before the count and the page query run, so a row saved while they run is stamped
        // later than this and still matches if it is sent back as the next UpdatedSince.
        var refreshedUtc = DateTime.UtcNow;
        // The total counts the filtered query before paging, so it reports every match and not
        // just this page.
        var total = await query.CountAsync();
        var rows = await query.OrderByDescending(e => e.Id).Skip((page - 1) * size).Take(size).ToListAsync();

        return new PagedResult<TDto>(rows.Select(map).ToList(), page, size, total, refreshedUtc);
    }

    // ---------------------------------------------------------------- year state

    /// <summary>The message to answer with while there is no financial year; null once there is one.</summary>
    private async Task<string> NoYearAsync()
    {
        // Null means there is a year; callers treat any non-null result as the message to return.
        var year = await _years.GetCurrentAsync();
        return year is null ? "There is no financial year yet - create one under Administration > Financial Years." : null;
    }

    // ---------------------------------------------------------------- idempotency

    private async Task<int?> ReplayIdAsync<TEntity>(string key, string resource)
        where TEntity : SerialEntity
    {
        // Keys are trimmed here. NoteKeyAsync never stores keys longer than MaxKeyLength, so such
        // keys never replay.
        if (_keys is null || string.IsNullOrWhiteSpace(key))
        {
            return null;
        }

        var trimmed = key.Trim();
        await using var keyContext = await _keys.CreateDbContextAsync();
        // The "acct-" prefix keeps this service's resource names apart from other users of the
        // same ApiCreations table. Only the serial number is recorded, so the row id is looked up
        // next in the ledger database.
        var serial = await keyContext.ApiCreations.Where(c => c.Key == trimmed && c.Resource == "acct-" + resource).Select(c => c.SerialNumber).FirstOrDefaultAsync();

        if (serial is null)
        {
            return null;
        }

        await using var context = await _books.CreateDbContextAsync();
        // An id of 0 means the recorded serial no longer matches any row, and that case is treated
        // as no replay.
        var id = await context.Set<TEntity>().Where(e => e.SerialNumber == serial).Select(e => e.Id).FirstOrDefaultAsync();

        return id == 0 ? null : id;
    }

    /// <summary>
    /// The key is recorded after the row is stored, together with the row's serial number and the
    /// caller's address when known.
    /// </summary>
    private async Task NoteKeyAsync(string idempotencyKey, string resource, string serial)
    {
        var key = Clean(idempotencyKey);
        if (key is null || key.Length > MaxKeyLength || _keys is null)
        {
            return;
        }

        // A DbUpdateException while saving the key, for example a row that already exists for the
        // same key, is swallowed. The record is already stored, so the create still answers as a
        // success.
        try
        {
            await using var keyContext = await _keys.CreateDbContextAsync();
            keyContext.ApiCreations.Add(new ApiCreation { Key = key, Resource = "acct-" + resource, SerialNumber = serial, CreatedUtc = DateTime.UtcNow, ClientAddress = _call?.ClientAddress });
            await keyContext.SaveChangesAsync();
        }
        catch (DbUpdateException)
        {
        }
    }

    /// <summary>Numbers and stores a new record, notes the idempotency key and answers with the stored record.</summary>
    private async Task<ApiOutcome<TDto>> AddAsync<TEntity, TDto>(TEntity entity, string sequenceKey, string prefix, string idempotencyKey, string resource, Func<int, Task<ApiOutcome<TDto>>> get)
        where TEntity : AccountingEntity
    {
        // Gives the entity its serial number through the setter lambda and stores it. The key is
        // noted only after this, because it records that serial.
        await SerialNumbers.AddAsync(_books, entity, sequenceKey, prefix, (e, serial) => e.SerialNumber = serial, null);
        await NoteKeyAsync(idempotencyKey, resource, entity.SerialNumber);
        // The stored row is read back through the caller's getter, so the answer carries the
        // loaded names and stamps; only the status is changed to Created.
        var created = await get(entity.Id);

        return new ApiOutcome<TDto>(created.Value, ApiStatus.Created);
    }

    /// <summary>
    /// Shared update path. The steps run in order: year check, load a tracked row, version check,
    /// apply the request, run attribute validation, stamp the row, save. When any error is found,
    /// the context is disposed without SaveChanges, so nothing the apply step changed is stored.
    /// </summary>
    private async Task<ApiOutcome<TDto>> UpdateAsync<TEntity, TDto>(int id, long? ifMatch, Func<AccountingDbContext, IQueryable<TEntity>> load, Func<AccountingDbContext, TEntity, ApiErrors, Task> apply, Func<int, Task<ApiOutcome<TDto>>> get)
        where TEntity : AccountingEntity
    {
        if (await NoYearAsync() is { } noYear)
        {
            return Invalid<TDto>(string.Empty, noYear);
        }

        await using var context = await _books.CreateDbContextAsync();
        var entity = await load(context).FirstOrDefaultAsync(e => e.Id == id);
        if (entity is null)
        {
            return NotFound<TDto>();
        }

        // A null ifMatch skips the check, so the last writer wins. A stale stamp answers Conflict
        // with the record as it is now stored.
        if (ifMatch is { } expected && VersionOf(entity) != expected)
        {
            return Conflict(await get(id));
        }

        var errors = new ApiErrors();
        await apply(context, entity, errors);
        Validate(entity, errors);
        if (errors.Any)
        {
            return Invalid<TDto>(errors);
        }

        // Changing UpdatedUtc also changes the version stamp that VersionOf derives, so a client
        // must use the stamp from this answer for its next update.
        entity.UpdatedUtc = DateTime.UtcNow;
        await context.SaveChangesAsync();

        return await get(id);
    }

    // ---------------------------------------------------------------- year

    /// <summary>Reports the current financial year, its status and how far posting is locked.</summary>
    public async Task<ApiOutcome<AccountingYearDto>> GetYearAsync()
    {
        // The year itself comes from the year context; only status and the posting lock come from
        // the ledger database.
        var year = await _years.GetCurrentAsync();
        if (year is null)
        {
            return NotFound<AccountingYearDto>();
        }

        await using var context = await _books.CreateDbContextAsync();
        // Reads the first FiscalYear row. With no row, the status reads Open and no lock date is
        // given.
        var info = await context.FiscalYear.AsNoTracking().FirstOrDefaultAsync();

        return Ok(new AccountingYearDto(
            year.Name,
            year.StartDate.Date,
            year.EndDate.Date,
            (info?.Status ?? FinancialYearStatus.Open).ToString(),
            info?.PostingLockedThrough?.Date));
    }

    /// <summary>
    /// Parent name is null for a top-level group, and also when the query did not include Parent.
    /// </summary>
    private static AccountGroupDto ToDto(AccountGroup g) => new(
        g.Id,
        g.SerialNumber,
        g.Code,
        g.Name,
        g.ParentGroupId,
        g.Parent?.Name,
        g.AccountType.ToString(),
        g.IsSystem,
        g.IsActive,
        AsUtc(g.CreatedUtc),
        AsUtc(g.UpdatedUtc));

    /// <summary>
    /// Copies a group request onto the entity; id is 0 for a new group. A ParentGroupId of null, 0
    /// or a negative number makes a top-level group. Missing Code or Name become empty strings,
    /// which are left for the attribute validation run afterwards.
    /// </summary>
    private static async Task ApplyAsync(AccountingDbContext context, int id, AccountGroupRequest r, AccountGroup g, ApiErrors errors)
    {
        g.Code = (r.Code ?? string.Empty).Trim();
        g.Name = (r.Name ?? string.Empty).Trim();
        g.ParentGroupId = r.ParentGroupId is > 0 ? r.ParentGroupId : null;
        // An unknown account type records an error and falls back to Expense.
        g.AccountType = ParseChoice(r.AccountType, "accountType", errors, AccountType.Expense);
        g.IsActive = r.IsActive;

        if (g.ParentGroupId is { } parentId)
        {
            var parent = await context.AccountGroups.AsNoTracking().FirstOrDefaultAsync(p => p.Id == parentId);
            // A group named as its own parent, or placed inside one of its own sub-groups, is
            // rejected here, along with a parent id that does not exist.
            if (parent is null || parentId == id || (id != 0 && await IsUnderAsync(context, parentId, id)))
            {
                errors.Add("parentGroupId", "Pick another group to put it inside.");
            }
            else
            {
                // A sub-group always takes its parent's account type, whatever the request asked
                // for.
                g.AccountType = parent.AccountType;
            }
        }

        // Code uniqueness excludes the group itself, so saving a group with its unchanged code
        // passes. An empty code is not checked here.
        if (g.Code.Length > 0 && await context.AccountGroups.AnyAsync(x => x.Code == g.Code && x.Id != id))
        {
            errors.Add("code", "The code " + g.Code + " is already used by another group.");
        }
    }

    /// <summary>True when <paramref name="groupId"/> is <paramref name="ancestorId"/> or sits anywhere below it.</summary>
    private static async Task<bool> IsUnderAsync(AccountingDbContext context, int groupId, int ancestorId)
    {
        // Walks upward from groupId through ParentGroupId links, one query per step, until it
        // reaches ancestorId or a top-level group. For example, with C(3) under B(2) under A(1),
        // IsUnderAsync(3, 1) visits 3, then 2, then 1, and returns true. The seen set stops the
        // walk if stored links already form a loop.
        var seen = new HashSet<int>();
        int? current = groupId;
        while (current is { } at && seen.Add(at))
        {
            if (at == ancestorId)
            {
                return true;
            }

            current = await context.AccountGroups.AsNoTracking().Where(x => x.Id == at).Select(x => x.ParentGroupId).FirstOrDefaultAsync();
        }

        return false;
    }

    /// <summary>
    /// A page of groups, newest first, filtered by name or code when given.
    /// When the year is not set the answer is an empty page, not an error.
    /// </summary>
    public async Task<PagedResult<AccountGroupDto>> ListGroupsAsync(ListQuery query)
    {
        // Without a year the answer is an empty page with page size 0 and total 0, not an error.
        if (await NoYearAsync() is not null)
        {
            return new PagedResult<AccountGroupDto>(Array.Empty<AccountGroupDto>(), 1, 0, 0, ServerTimeUtc: DateTime.UtcNow);
        }

        await using var context = await _books.CreateDbContextAsync();
        // Parent is included so each row can show its parent's name.
        var all = context.AccountGroups.AsNoTracking().Include(g => g.Parent).AsQueryable();
        if (Clean(query.Search) is { } text)
        {
            all = all.Where(g => g.Name.Contains(text) || g.Code.Contains(text));
        }

        return await PageAsync(all, query, ToDto);
    }

    /// <summary>One group by id.</summary>
    public async Task<ApiOutcome<AccountGroupDto>> GetGroupAsync(int id)
    {
        await using var context = await _books.CreateDbContextAsync();
        var group = await context.AccountGroups.AsNoTracking().Include(g => g.Parent).FirstOrDefaultAsync(g => g.Id == id);

        return group is null ? NotFound<AccountGroupDto>() : Ok(ToDto(group));
    }

    /// <summary>Creates a group. Replaying the same idempotency key returns the group created in the first place.</summary>
    public async Task<ApiOutcome<AccountGroupDto>> CreateGroupAsync(AccountGroupRequest request, string idempotencyKey = null)
    {
        if (await NoYearAsync() is { } noYear)
        {
            return Invalid<AccountGroupDto>(string.Empty, noYear);
        }

        // The replay check runs before the body is checked, so a repeated key returns the group
        // created first, even if this body differs or would fail.
        if (await ReplayIdAsync<AccountGroup>(idempotencyKey, "groups") is { } replayed)
        {
            return await GetGroupAsync(replayed);
        }

        var group = new AccountGroup();
        var errors = new ApiErrors();
        // This context is used only for the checks and is disposed before AddAsync, which stores
        // the row through its own context.
        await using (var context = await _books.CreateDbContextAsync())
        {
            await ApplyAsync(context, 0, request, group, errors);
        }

        Validate(group, errors);
        if (errors.Any)
        {
            return Invalid<AccountGroupDto>(errors);
        }

        return await AddAsync(group, "AccountGroup", "AG", idempotencyKey, "groups", GetGroupAsync);
    }

    /// <summary>
    /// The route's id is passed into ApplyAsync so that the cycle check and the code check exclude
    /// this group.
    /// </summary>
    public Task<ApiOutcome<AccountGroupDto>> UpdateGroupAsync(int id, AccountGroupRequest request, long? ifMatch = null) =>
        UpdateAsync<AccountGroup, AccountGroupDto>(id, ifMatch, context => context.AccountGroups, (context, g, errors) => ApplyAsync(context, id, request, g, errors), GetGroupAsync);

    // ---------------------------------------------------------------- chart of accounts: heads

    private static AccountHeadDto ToDto(AccountHead h) => new(
        h.Id,
        h.SerialNumber,
        h.Code,
        h.Name,
        h.AccountGroupId,
        h.Group?.Name,
        h.Group?.AccountType.ToString() ?? AccountType.Expense.ToString(),
        h.CashBankKind.ToString(),
        h.Description,
        h.IsSystem,
        h.IsActive,
        AsUtc(h.CreatedUtc),
        AsUtc(h.UpdatedUtc));

    /// <summary>
    /// Copies an account request onto the entity. The group must exist. Any cash or bank kind other
    /// than None is allowed only under an Asset group. An unknown kind records an error and falls
    /// back to None.
    /// </summary>
    private static async Task ApplyAsync(AccountingDbContext context, int id, AccountHeadRequest r, AccountHead h, ApiErrors errors)
    {
        h.Code = (r.Code ?? string.Empty).Trim();
        h.Name = (r.Name ?? string.Empty).Trim();
        h.AccountGroupId = r.AccountGroupId;
        h.CashBankKind = ParseChoice(r.CashBankKind, "cashBankKind", errors, CashBankKind.None);
        h.Description = Clean(r.Description);
        h.IsActive = r.IsActive;

        var group = await context.AccountGroups.AsNoTracking().FirstOrDefaultAsync(g => g.Id == h.AccountGroupId);
        if (group is null)
        {
            errors.Add("accountGroupId", "Pick the group.");
        }
        else if (h.CashBankKind != CashBankKind.None && group.AccountType != AccountType.Asset)
        {
            errors.Add("cashBankKind", "Cash and bank accounts belong in an Asset group.");
        }

        // Like groups, the code check excludes the account itself and skips empty codes.
        if (h.Code.Length > 0 && await context.AccountHeads.AnyAsync(x => x.Code == h.Code && x.Id != id))
        {
            errors.Add("code", "The code " + h.Code + " is already used by another account.");
        }
    }

    /// <summary>A page of accounts, newest first, filtered by name or code when given.</summary>
    public async Task<PagedResult<AccountHeadDto>> ListHeadsAsync(ListQuery query)
    {
        if (await NoYearAsync() is not null)
        {
            return new PagedResult<AccountHeadDto>(Array.Empty<AccountHeadDto>(), 1, 0, 0, ServerTimeUtc: DateTime.UtcNow);
        }

        await using var context = await _books.CreateDbContextAsync();
        // Group is included so each row can carry its group's name and account type; without it,
        // ToDto reports the type as Expense.
        var all = context.AccountHeads.AsNoTracking().Include(h => h.Group).AsQueryable();
        if (Clean(query.Search) is { } text)
        {
            all = all.Where(h => h.Name.Contains(text) || h.Code.Contains(text));
        }

        return await PageAsync(all, query, ToDto);
    }

    public async Task<ApiOutcome<AccountHeadDto>> GetHeadAsync(int id)
    {
        await using var context = await _books.CreateDbContextAsync();
        var head = await context.AccountHeads.AsNoTracking().Include(h => h.Group).FirstOrDefaultAsync(h => h.Id == id);

        return head is null ? NotFound<AccountHeadDto>() : Ok(ToDto(head));
    }

    public async Task<ApiOutcome<AccountHeadDto>> CreateHeadAsync(AccountHeadRequest request, string idempotencyKey = null)
    {
        if (await NoYearAsync() is { } noYear)
        {
            return Invalid<AccountHeadDto>(string.Empty, noYear);
        }

        // The resource name "heads" separates these keys from those of groups, banks and centres.
        if (await ReplayIdAsync<AccountHead>(idempotencyKey, "heads") is { } replayed)
        {
            return await GetHeadAsync(replayed);
        }

        var head = new AccountHead();
        var errors = new ApiErrors();
        await using (var context = await _books.CreateDbContextAsync())
        {
            await ApplyAsync(context, 0, request, head, errors);
        }

        Validate(head, errors);
        if (errors.Any)
        {
            return Invalid<AccountHeadDto>(errors);
        }

        return await AddAsync(head, "AccountHead", "AH", idempotencyKey, "heads", GetHeadAsync);
    }

    /// <summary>
    /// The route's id is passed so that the code check excludes this account.
    /// </summary>
    public Task<ApiOutcome<AccountHeadDto>> UpdateHeadAsync(int id, AccountHeadRequest request, long? ifMatch = null) =>
        UpdateAsync<AccountHead, AccountHeadDto>(id, ifMatch, context => context.AccountHeads, (context, h, errors) => ApplyAsync(context, id, request, h, errors), GetHeadAsync);

    // ---------------------------------------------------------------- bank accounts

    private static BankAccountDto ToDto(BankAccount b) => new(
        b.Id,
        b.SerialNumber,
        b.BankName,
        b.Branch,
        b.AccountNumber,
        b.IfscCode,
        b.AccountHeadId,
        b.AccountHead?.Name,
        b.IsActive,
        AsUtc(b.CreatedUtc),
        AsUtc(b.UpdatedUtc));

    /// <summary>
    /// Copies a bank request onto the entity. A branch, account number or IFSC code left blank
    /// becomes null, and the IFSC code is upper-cased. Whether the row is new is told by b.Id, not
    /// by a parameter.
    /// </summary>
    private static async Task ApplyAsync(AccountingDbContext context, BankAccountRequest r, BankAccount b, ApiErrors errors)
    {
        b.BankName = (r.BankName ?? string.Empty).Trim();
        b.Branch = Clean(r.Branch);
        b.AccountNumber = Clean(r.AccountNumber);
        b.IfscCode = Clean(r.IfscCode)?.ToUpperInvariant();
        b.IsActive = r.IsActive;

        // On update, the request's AccountHeadId is ignored. The head loaded here is tracked, so
        // UpdateAsync's SaveChanges also stores its changed IsActive.
        if (b.Id != 0)
        {
            // The ledger account is fixed once the bank exists; only its active flag follows the bank's.
            var held = await context.AccountHeads.FirstOrDefaultAsync(h => h.Id == b.AccountHeadId);
            if (held is not null && held.IsActive != b.IsActive)
            {
                held.IsActive = b.IsActive;
            }

            return;
        }

        // Only on create does the bank take the ledger account named in the request.
        b.AccountHeadId = r.AccountHeadId;

        if (b.AccountHeadId == 0)
        {
            // No account given: one is made for the bank once the request passes, in MakeBankHeadAsync.
            return;
        }

        // A given account must exist and be marked Bank, and no other bank account may use it.
        var head = await context.AccountHeads.AnyAsync(h => h.Id == b.AccountHeadId && h.CashBankKind == CashBankKind.Bank);
        if (!head)
        {
            errors.Add("accountHeadId", "Pick the bank's ledger account (an account marked Bank).");
        }
        else if (await context.BankAccounts.AnyAsync(x => x.AccountHeadId == b.AccountHeadId))
        {
            errors.Add("accountHeadId", "That ledger account already belongs to another bank account.");
        }
    }

    /// <summary>
    /// Creates the ledger account a new bank is posted through: an account under the Bank Accounts group (code 1200),
    /// named after the bank, marked Bank, and numbered after the highest code already in the group, or after the
    /// group's own code when it has none.
    /// </summary>
    private static async Task<int> MakeBankHeadAsync(AccountingDbContext context, BankAccount bank)
    {
        // Throws when no group with code 1200 exists, so creating a bank without a named account
        // fails outright rather than answering Invalid.
        var group = await context.AccountGroups.FirstOrDefaultAsync(g => g.Code == "1200")
            ?? throw new InvalidOperationException("The Bank Accounts group (code 1200) is missing from the chart of accounts.");

        var codes = await context.AccountHeads.Where(h => h.AccountGroupId == group.Id).Select(h => h.Code).ToListAsync();
        // Codes that are not numbers count as 0. For example, codes "1201", "1205" and "X" give a
        // highest of 1205, so next is 1206. With no numeric codes in the group, next is 1200 + 1 =
        // 1201.
        var highest = codes.Select(c => int.TryParse(c, out var n) ? n : 0).DefaultIfEmpty(0).Max();
        var next = highest > 0 ? highest + 1 : int.TryParse(group.Code, out var start) ? start + 1 : 1;

        // The number is raised until no account anywhere in the chart uses that code, not just
        // within this group.
        while (await context.AccountHeads.AnyAsync(h => h.Code == next.ToString()))
        {
            next++;
        }

        var name = bank.Display;
        // The name is cut to 100 characters. The serial number comes from the same
        // "AccountHead"/"AH" sequence that CreateHeadAsync uses.
        var head = new AccountHead { Code = next.ToString(), Name = name.Length > 100 ? name[..100] : name, AccountGroupId = group.Id, CashBankKind = CashBankKind.Bank, SerialNumber = await SerialNumbers.NextAsync(context, "AccountHead", "AH") };
        context.AccountHeads.Add(head);
        // This saves at once in the caller's context, so the account is stored before the bank row
        // is added by AddAsync.
        await context.SaveChangesAsync();

        return head.Id;
    }

    public async Task<PagedResult<BankAccountDto>> ListBanksAsync(ListQuery query)
    {
        if (await NoYearAsync() is not null)
        {
            return new PagedResult<BankAccountDto>(Array.Empty<BankAccountDto>(), 1, 0, 0, ServerTimeUtc: DateTime.UtcNow);
        }

        await using var context = await _books.CreateDbContextAsync();
        var all = context.BankAccounts.AsNoTracking().Include(b => b.AccountHead).AsQueryable();
        if (Clean(query.Search) is { } text)
        {
            // Search matches bank name or account number, but not branch or IFSC code.
            all = all.Where(b => b.BankName.Contains(text) || b.AccountNumber.Contains(text));
        }

        return await PageAsync(all, query, ToDto);
    }

    public async Task<ApiOutcome<BankAccountDto>> GetBankAsync(int id)
    {
        await using var context = await _books.CreateDbContextAsync();
        var bank = await context.BankAccounts.AsNoTracking().Include(b => b.AccountHead).FirstOrDefaultAsync(b => b.Id == id);

        return bank is null ? NotFound<BankAccountDto>() : Ok(ToDto(bank));
    }

    public async Task<ApiOutcome<BankAccountDto>> CreateBankAsync(BankAccountRequest request, string idempotencyKey = null)
    {
        if (await NoYearAsync() is { } noYear)
        {
            return Invalid<BankAccountDto>(string.Empty, noYear);
        }

        if (await ReplayIdAsync<BankAccount>(idempotencyKey, "banks") is { } replayed)
        {
            return await GetBankAsync(replayed);
        }

        var bank = new BankAccount();
        var errors = new ApiErrors();
        await using (var context = await _books.CreateDbContextAsync())
        {
            // Unlike the other creates, validation runs inside the context block, so both request
            // and attribute errors are known before any account is made.
            await ApplyAsync(context, request, bank, errors);
            Validate(bank, errors);

            // The account is only made once the request is otherwise good, so a rejected request leaves none behind.
            bank.AccountHeadId = !errors.Any && bank.AccountHeadId == 0 ? await MakeBankHeadAsync(context, bank) : bank.AccountHeadId;
        }

        if (errors.Any)
        {
            return Invalid<BankAccountDto>(errors);
        }

        return await AddAsync(bank, "BankAccount", "BA", idempotencyKey, "banks", GetBankAsync);
    }

    /// <summary>
    /// No id is passed to ApplyAsync, because the loaded entity's own Id tells it that this is an
    /// update.
    /// </summary>
    public Task<ApiOutcome<BankAccountDto>> UpdateBankAsync(int id, BankAccountRequest request, long? ifMatch = null) =>
        UpdateAsync<BankAccount, BankAccountDto>(id, ifMatch, context => context.BankAccounts, (context, b, errors) => ApplyAsync(context, request, b, errors), GetBankAsync);

    // ---------------------------------------------------------------- cost centres

    private static CostCentreDto ToDto(CostCentre c) => new(
        c.Id,
        c.SerialNumber,
        c.Code,
        c.Name,
        c.IsSystem,
        c.IsActive,
        AsUtc(c.CreatedUtc),
        AsUtc(c.UpdatedUtc));

    private static async Task ApplyAsync(AccountingDbContext context, int id, CostCentreRequest r, CostCentre c, ApiErrors errors)
    {
        // Codes are upper-cased before the uniqueness check, so "ab" and "AB" are treated as the
        // same code.
        c.Code = (r.Code ?? string.Empty).Trim().ToUpperInvariant();
        c.Name = (r.Name ?? string.Empty).Trim();
        c.IsActive = r.IsActive;

        if (c.Code.Length > 0 && await context.CostCentres.AnyAsync(x => x.Code == c.Code && x.Id != id))
        {
            errors.Add("code", "The code " + c.Code + " is already used by another cost centre.");
        }
    }

    /// <summary>A page of cost centres, newest first, filtered by name or code when given.</summary>
    public async Task<PagedResult<CostCentreDto>> ListCentresAsync(ListQuery query)
    {
        if (await NoYearAsync() is not null)
        {
            return new PagedResult<CostCentreDto>(Array.Empty<CostCentreDto>(), 1, 0, 0, ServerTimeUtc: DateTime.UtcNow);
        }

        await using var context = await _books.CreateDbContextAsync();
        var all = context.CostCentres.AsNoTracking().AsQueryable();
        if (Clean(query.Search) is { } text)
        {
            all = all.Where(c => c.Name.Contains(text) || c.Code.Contains(text));
        }

        return await PageAsync(all, query, ToDto);
    }

    public async Task<ApiOutcome<CostCentreDto>> GetCentreAsync(int id)
    {
        await using var context = await _books.CreateDbContextAsync();
        var centre = await context.CostCentres.AsNoTracking().FirstOrDefaultAsync(c => c.Id == id);

        return centre is null ? NotFound<CostCentreDto>() : Ok(ToDto(centre));
    }

    public async Task<ApiOutcome<CostCentreDto>> CreateCentreAsync(CostCentreRequest request, string idempotencyKey = null)
    {
        if (await NoYearAsync() is { } noYear)
        {
            return Invalid<CostCentreDto>(string.Empty, noYear);
        }

        if (await ReplayIdAsync<CostCentre>(idempotencyKey, "centres") is { } replayed)
        {
            return await GetCentreAsync(replayed);
        }

        var centre = new CostCentre();
        var errors = new ApiErrors();
        await using (var context = await _books.CreateDbContextAsync())
        {
            await ApplyAsync(context, 0, request, centre, errors);
        }

        Validate(centre, errors);
        if (errors.Any)
        {
            return Invalid<CostCentreDto>(errors);
        }

        return await AddAsync(centre, "CostCentre", "CC", idempotencyKey, "centres", GetCentreAsync);
    }

    public Task<ApiOutcome<CostCentreDto>> UpdateCentreAsync(int id, CostCentreRequest request, long? ifMatch = null) =>
        UpdateAsync<CostCentre, CostCentreDto>(id, ifMatch, context => context.CostCentres, (context, centre, errors) => ApplyAsync(context, id, request, centre, errors), GetCentreAsync);

    // ---------------------------------------------------------------- vouchers

    private static VoucherDto ToDto(Voucher v)
    {
        // Builds the response view of a voucher from lines ordered by LineNo. For Receipt, the
        // settlement "from" line is the first cash or bank line with a debit; Payment uses the
        // first such line with a credit. Either falls back to any cash or bank line. For Contra,
        // the first credit line is "from" and the first debit line is "to". For other types,
        // neither is set. Matching needs AccountHead loaded; without it, no Receipt or Payment
        // line matches.
        var lines = v.Lines.OrderBy(l => l.LineNo).ToList();
        VoucherLine from = v.VoucherType switch
        {
            VoucherType.Receipt => lines.FirstOrDefault(l => l.AccountHead?.CashBankKind is CashBankKind.Cash or CashBankKind.Bank && l.Debit > 0)
                                    ?? lines.FirstOrDefault(l => l.AccountHead?.CashBankKind is CashBankKind.Cash or CashBankKind.Bank),
            VoucherType.Payment => lines.FirstOrDefault(l => l.AccountHead?.CashBankKind is CashBankKind.Cash or CashBankKind.Bank && l.Credit > 0)
                                    ?? lines.FirstOrDefault(l => l.AccountHead?.CashBankKind is CashBankKind.Cash or CashBankKind.Bank),
            VoucherType.Contra => lines.FirstOrDefault(l => l.Credit > 0),
            _ => null,
        };
        var to = v.VoucherType == VoucherType.Contra ? lines.FirstOrDefault(l => l.Debit > 0) : null;
        // For Receipt and Payment, the settlement line is taken out of the listed lines. For
        // example, Cash Dr 500 and Sales Cr 500 answer with from = Cash and a single line, Sales,
        // with amount 500. Contra and other types list every line.
        var remaining = v.VoucherType is VoucherType.Receipt or VoucherType.Payment
            ? lines.Where(l => l != from).ToList()
            : lines;

        return new VoucherDto(
            v.Id,
            v.SerialNumber,
            v.VoucherType.ToString(),
            v.Date.Date,
            from?.AccountHeadId,
            from?.AccountHead?.Name,
            to?.AccountHeadId,
            to?.AccountHead?.Name,
            v.TotalAmount,
            v.Narration,
            v.ReferenceNo,
            lines.FirstOrDefault()?.CostCentreId,
            v.IsReversal ? "Reversal" : v.Status.ToString(),
            remaining.Select(l => new VoucherLineDto(
                l.AccountHeadId,
                l.AccountHead?.Name ?? string.Empty,
                l.Debit,
                l.Credit,
                l.Debit + l.Credit,
                l.Narration,
                l.CostCentreId)).ToList(),
            AsUtc(v.CreatedUtc),
            AsUtc(v.UpdatedUtc),
            v.IsReversal,
            v.ReversalOfId);
    }

    /// <summary>A page of one voucher book, newest first, filtered by number, narration or reference when given.</summary>
    public async Task<PagedResult<VoucherDto>> ListVouchersAsync(VoucherType type, ListQuery query)
    {
        if (await NoYearAsync() is not null)
        {
            return new PagedResult<VoucherDto>(Array.Empty<VoucherDto>(), 1, 0, 0, ServerTimeUtc: DateTime.UtcNow);
        }

        await using var context = await _books.CreateDbContextAsync();
        // Lines and their accounts are loaded so ToDto can find the settlement line and show
        // account names; only vouchers of the requested type are listed.
        var all = context.Vouchers.AsNoTracking().Include(v => v.Lines).ThenInclude(l => l.AccountHead).Where(v => v.VoucherType == type).AsQueryable();
        if (Clean(query.Search) is { } text)
        {
            all = all.Where(v => v.SerialNumber.Contains(text) || v.Narration.Contains(text) || v.ReferenceNo.Contains(text));
        }

        return await PageAsync(all, query, ToDto);
    }

    /// <summary>One voucher; when <paramref name="type"/> is given, a voucher of another kind is not found.</summary>
    public async Task<ApiOutcome<VoucherDto>> GetVoucherAsync(int id, VoucherType? type = null)
    {
        await using var context = await _books.CreateDbContextAsync();
        // A null type matches every voucher type, and the internal calls in this class rely on
        // that.
        var voucher = await context.Vouchers.AsNoTracking().Include(v => v.Lines).ThenInclude(l => l.AccountHead).FirstOrDefaultAsync(v => v.Id == id && (type == null || v.VoucherType == type));

        return voucher is null ? NotFound<VoucherDto>() : Ok(ToDto(voucher));
    }

    /// <summary>Posts a voucher of the given <paramref name="type"/>.</summary>
    public async Task<ApiOutcome<VoucherDto>> PostVoucherAsync(VoucherType type, VoucherRequestDto r, string idempotencyKey = null)
    {
        if (await NoYearAsync() is { } noYear)
        {
            return Invalid<VoucherDto>(string.Empty, noYear);
        }

        // Each voucher book has its own key namespace; Receipt, for example, becomes "receipt".
        var resource = type.ToString().ToLowerInvariant();
        if (await ReplayIdAsync<Voucher>(idempotencyKey, resource) is { } replayed)
        {
            return await GetVoucherAsync(replayed);
        }

        // A missing date means today on the server clock. Any time of day is dropped.
        var date = (r.Date ?? DateTime.Today).Date;
        var narration = Clean(r.Narration);
        var refNo = Clean(r.ReferenceNo);
        // A cost centre of null, 0 or a negative number means none.
        var centre = r.CostCentreId is > 0 ? r.CostCentreId : null;

        // Drops rows that are wholly blank: no account and every amount zero. A row with an amount
        // but no account is kept, so the next checks can reject it.
        var rows = (r.Lines ?? Array.Empty<VoucherLineRequestDto>())
            .Where(l => l.AccountHeadId > 0 || l.Amount != 0 || l.Debit != 0 || l.Credit != 0)
            .ToList();

        if (type is VoucherType.Receipt or VoucherType.Payment or VoucherType.Contra)
        {
            // Receipt, Payment and Contra need a settlement account; for Contra, this is where the
            // money leaves from.
            if (r.SettlementHeadId is not > 0)
            {
                return Invalid<VoucherDto>("settlementHeadId", type == VoucherType.Contra ? "Pick where the money leaves from." : "Pick the cash or bank account.");
            }
        }

        if (type == VoucherType.Contra && r.CounterHeadId is not > 0)
        {
            return Invalid<VoucherDto>("counterHeadId", "Pick where the money arrives.");
        }

        // Contra uses r.Amount and the two accounts, not the lines, so only the other types need
        // lines.
        if (type != VoucherType.Contra && rows.Count == 0)
        {
            return Invalid<VoucherDto>("lines", "Add at least one line.");
        }

        // Any row left after blank rows are dropped must name an account; a line with an amount
        // but no account is rejected here.
        if (rows.Any(l => l.AccountHeadId <= 0))
        {
            return Invalid<VoucherDto>("lines", "Every line needs its account.");
        }

        // Receipt and Payment lines give a single Amount each, and the builder places it against
        // the settlement account. Other types fall through to Journal, which takes explicit Debit
        // and Credit values.
        VoucherRequest request = type switch
        {
            VoucherType.Receipt => VoucherBuilder.Receipt(date, r.SettlementHeadId.Value, rows.Select(l => (l.AccountHeadId, l.Amount, Clean(l.Narration), l.CostCentreId)), narration, refNo, centre),
            VoucherType.Payment => VoucherBuilder.Payment(date, r.SettlementHeadId.Value, rows.Select(l => (l.AccountHeadId, l.Amount, Clean(l.Narration), l.CostCentreId)), narration, refNo, centre),
            VoucherType.Contra => VoucherBuilder.Contra(date, r.SettlementHeadId.Value, r.CounterHeadId.Value, r.Amount, narration, refNo, centre),
            _ => VoucherBuilder.Journal(date, rows.Select(l => new VoucherLineRequest(l.AccountHeadId, l.Debit, l.Credit, Clean(l.Narration), l.CostCentreId)), narration, refNo, centre),
        };

        try
        {
            var posted = await _posting.PostAsync(request, User);
            // Records posted.VoucherNumber, which ReplayIdAsync later matches against the
            // voucher's SerialNumber.
            await NoteKeyAsync(idempotencyKey, resource, posted.VoucherNumber);
            var created = await GetVoucherAsync(posted.VoucherId);

            return new ApiOutcome<VoucherDto>(created.Value, ApiStatus.Created);
        }
        catch (PostingException ex)
        {
            var errors = new ApiErrors();
            foreach (var problem in ex.Problems)
            {
                // Each posting problem is filed by its wording: text that mentions "date" or
                // "year" goes under "date", and everything else goes under "lines".
                errors.Add(problem.Contains("date", StringComparison.OrdinalIgnoreCase) || problem.Contains("year", StringComparison.OrdinalIgnoreCase) ? "date" : "lines", problem);
            }

            return Invalid<VoucherDto>(errors);
        }
    }

    /// <summary>Changes a <paramref name="type"/> voucher's narration and reference number only; the amounts and accounts stay as posted.</summary>
    public async Task<ApiOutcome<VoucherDto>> UpdateVoucherWordsAsync(VoucherType type, int id, VoucherRequestDto r, long? ifMatch = null)
    {
        // The type filter makes a voucher from another book answer NotFound.
        var current = await GetVoucherAsync(id, type);
        if (current.Status == ApiStatus.NotFound)
        {
            return current;
        }

        // The stamp is worked out from the response record's creation and update times, not from
        // the entity as in UpdateAsync.
        if (ifMatch is { } expected && RecordVersion.Of(current.Value.CreatedUtc, current.Value.UpdatedUtc) != expected)
        {
            return Conflict(current);
        }

        try
        {
            // Narration and reference are passed as received, without Clean, together with the
            // calling user.
            await _posting.UpdateWordsAsync(id, r.Narration, r.ReferenceNo, User);

            return await GetVoucherAsync(id);
        }
        catch (PostingException ex)
        {
            // All posting problems are joined into one message under "narration".
            return Invalid<VoucherDto>("narration", string.Join(" ", ex.Problems));
        }
    }

    /// <summary>Reverses a voucher of the given <paramref name="type"/> and answers with the reversing voucher.</summary>
    public async Task<ApiOutcome<VoucherDto>> ReverseVoucherAsync(VoucherType type, int id, ReverseVoucherRequest r)
    {
        // A voucher of another kind is answered as a missing one is.
        if ((await GetVoucherAsync(id, type)).Status == ApiStatus.NotFound)
        {
            // A missing voucher, or one of another type, answers Invalid with a whole-request
            // message, not NotFound.
            return Invalid<VoucherDto>(string.Empty, "The voucher does not exist.");
        }

        try
        {
            // A missing date means today on the server clock, and the reason is trimmed or made
            // null.
            var result = await _posting.ReverseAsync(id, (r.Date ?? DateTime.Today).Date, Clean(r.Reason), User);

            // Answers Created with the new reversing voucher, looked up by its own id with no type
            // filter.
            return new ApiOutcome<VoucherDto>((await GetVoucherAsync(result.VoucherId)).Value, ApiStatus.Created);
        }
        catch (PostingException ex)
        {
            return Invalid<VoucherDto>(string.Empty, string.Join(" ", ex.Problems));
        }
    }
}
