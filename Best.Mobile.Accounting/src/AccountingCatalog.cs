/*
 * Describes every accounting screen: receipt, payment, contra and journal vouchers, plus the cost
 * centre, account group, ledger account and bank account masters, each as an EntityDef the app
 * reads through the All list. Voucher, Contra and Journal build the voucher definitions, and all
 * of them share VoucherActions, whose ReverseAsync and CopyAsNewAsync run against the open
 * FormContext. CentreRules, GroupRules, HeadRules and BankRules are attached as each master's
 * Rules and run against the form. They enable or lock fields and copy the account type down from
 * the chosen group. The lookup helpers HeadChoice, CodeName and IsCashOrBank format and filter
 * records fetched from other resources such as account-heads and account-groups.
 */
using System.Text.Json.Nodes;
using Best.Api.Contracts;
using Best.ApiClient;
using Best.Mobile.Core.Model;
using Best.Mobile.Offline;

namespace Best.Mobile.Accounting;

/// <summary>
/// Every voucher type and the masters the vouchers sit on - cost centres, account groups,
/// ledger accounts and bank accounts.
///
/// A posted voucher is corrected by reversing it, which posts a mirror voucher, so nothing is
/// ever deleted.
/// </summary>
public sealed class AccountingCatalog
{
    /// <summary>
    /// Builds a read-only display field: Kind is always Info, and the kind the value should be
    /// shown as, such as Money, travels only as its name in Hint, so Info("amount", "Amount",
    /// FieldKind.Money) gives Hint "Money".
    /// </summary>
    private static Field Info(string name, string label, FieldKind kind = FieldKind.Text) =>
        new() { Name = name, Label = label, Kind = FieldKind.Info, Hint = kind.ToString() };

    /// <summary>
    /// One shared list of actions for all four voucher definitions. It is static, so it is already
    /// set when the instance property All calls Voucher, Contra and Journal, which copy this
    /// reference into Actions.
    /// </summary>
    private static readonly IReadOnlyList<FormAction> VoucherActions =
    [
        new("Reverse...",
            "Posts a mirror voucher that undoes this one; nothing is deleted",
            ReverseAsync),
        new("Copy as new",
            "A new voucher with the same accounts, amounts and narration",
            CopyAsNewAsync)
    ];

    // ---- choices and titles ------------------------------------------------------------------

    private static string HeadChoice(JsonObject o) =>
        Values.Join(" - ", Values.Text(o, "code"), Values.Text(o, "name"));

    /// <summary>
    /// Used as the lookup label for cost centres and account groups, for example code "PHARM" with
    /// name "Pharmacy" shows as "PHARM - Pharmacy".
    /// </summary>
    private static string CodeName(JsonObject o) => Values.Join(" - ", Values.Text(o, "code"), Values.Text(o, "name"));

    /// <summary>
    /// Lookup filter for the cash-or-bank side of a voucher: a ledger account passes only when its
    /// cashBankKind text is exactly "Cash" or "Bank", so an account marked "None" or without the
    /// property is left out.
    /// </summary>
    private static bool IsCashOrBank(JsonObject o) =>
        Values.Text(o, "cashBankKind") is "Cash" or "Bank";

    /// <summary>Optional: a voucher need not be charged to a department.</summary>
    private static Field CentreField() => new()
    {
        Name = "costCentreId", Label = "Cost Centre", Kind = FieldKind.Lookup,
        LookupResource = "cost-centres", LookupDisplay = CodeName,
        Nullable = true, Hint = "All departments"
    };

    /// <summary>A voucher's cash-or-bank side: only a cash or bank ledger account can be picked.</summary>
    private static Field CashBankField(string name, string label) => new()
    {
        Name = name, Label = label, Kind = FieldKind.Lookup,
        LookupResource = "account-heads", LookupDisplay = HeadChoice, LookupWhere = IsCashOrBank,
        Required = true, Hint = "cash or a bank account"
    };

    // ---- vouchers ----------------------------------------------------------------------------

    private static EntityDef Voucher(
        string key, string title, string plural, string icon, string prefix,
        string description, string settlement,
        Func<BestApi, ResourceClient<VoucherRequestDto, VoucherDto>> pick) => new()
        {
            Module = "Accounting",
            Key = $"acct-{key}", Title = title, Plural = plural, Icon = icon, Route = $"/accounting/{key}",
            Description = description,
            Remote = new RemoteResource<VoucherRequestDto, VoucherDto>($"acct-{key}", prefix, pick),
            HasLines = true, LinesKind = LinesKind.VoucherAmount, LinesWord = "Accounts",
            EditableAfterSave = ["referenceNo", "narration"],
            LockedNote =
                "This voucher is posted and cannot be changed: only its reference and narration. " +
                "To correct it, Reverse it (a mirror voucher) and post a new one - Copy as new starts one.",
            Actions = VoucherActions,
            Fields =
            [
                CentreField(),
                Info("serialNumber", "Voucher No"),
                new Field { Name = "date", Label = "Date", Kind = FieldKind.Date },
                CashBankField("settlementHeadId", settlement),
                new Field { Name = "referenceNo", Label = "Reference No", Hint = "cheque, UTR or bill number" },
                new Field { Name = "narration", Label = "Narration", Kind = FieldKind.Multiline, Hint = "what this is for" },
                Info("amount", "Amount", FieldKind.Money),
                Info("status", "Status")
            ],
            RowTitle = o => Values.Text(o, "settlementHeadName"),
            RowSubtitle = o => Values.Join(" · ", Values.Text(o, "serialNumber"), Values.ShortDate(Values.Date(o, "date")), Values.Text(o, "narration")),
            RowTrailing = o => Values.Money(o, "amount")
        };

    /// <summary>
    /// Contra has no voucher lines: the two cash-or-bank accounts and the Amount are entered on the
    /// header, so Amount is a required input here, not an Info field as it is on the other voucher
    /// types.
    /// </summary>
    private static EntityDef Contra() => new()
    {
        Module = "Accounting",
        Key = "acct-contra", Title = "Contra voucher", Plural = "Contra Vouchers",
        Icon = "transfer", Route = "/accounting/contra",
        Description = "Cash to bank, bank to cash, or bank to bank.",
        Remote = new RemoteResource<VoucherRequestDto, VoucherDto>("acct-contra", "CV", a => a.ContraVouchers),
        EditableAfterSave = ["referenceNo", "narration"],
        LockedNote =
            "This voucher is posted and cannot be changed: only its reference and narration. " +
            "To correct it, Reverse it (a mirror voucher) and post a new one - Copy as new starts one.",
        Actions = VoucherActions,
        Fields =
        [
            CentreField(),
            Info("serialNumber", "Voucher No"),
            new Field { Name = "date", Label = "Date", Kind = FieldKind.Date },
            CashBankField("settlementHeadId", "From (money leaves)"),
            CashBankField("counterHeadId", "To (money arrives)"),
            new Field { Name = "amount", Label = "Amount", Kind = FieldKind.Money, Required = true },
            new Field { Name = "referenceNo", Label = "Reference No", Hint = "cheque, UTR or bill number" },
            new Field { Name = "narration", Label = "Narration", Kind = FieldKind.Multiline, Hint = "what this is for" },
            Info("status", "Status")
        ],
        RowTitle = o => Values.Join(" -> ", Values.Text(o, "settlementHeadName"), Values.Text(o, "counterHeadName")),
        RowSubtitle = o => Values.Join(" · ", Values.Text(o, "serialNumber"), Values.ShortDate(Values.Date(o, "date"))),
        RowTrailing = o => Values.Money(o, "amount")
    };

    /// <summary>
    /// Journal uses debit/credit lines and has no settlement account field, so it carries no
    /// cash-or-bank pick; its list row is titled by narration.
    /// </summary>
    private static EntityDef Journal() => new()
    {
        Module = "Accounting",
        Key = "acct-journal", Title = "Journal voucher", Plural = "Journal Vouchers",
        Icon = "journal", Route = "/accounting/journal",
        Description = "Adjustments between accounts, no cash or bank.",
        Remote = new RemoteResource<VoucherRequestDto, VoucherDto>("acct-journal", "JV", a => a.JournalVouchers),
        HasLines = true, LinesKind = LinesKind.VoucherDebitCredit, LinesWord = "Accounts",
        EditableAfterSave = ["referenceNo", "narration"],
        LockedNote =
            "This voucher is posted and cannot be changed: only its reference and narration. " +
            "To correct it, Reverse it (a mirror voucher) and post a new one - Copy as new starts one.",
        Actions = VoucherActions,
        Fields =
        [
            CentreField(),
            Info("serialNumber", "Voucher No"),
            new Field { Name = "date", Label = "Date", Kind = FieldKind.Date },
            new Field { Name = "referenceNo", Label = "Reference No", Hint = "cheque, UTR or bill number" },
            new Field { Name = "narration", Label = "Narration", Kind = FieldKind.Multiline, Hint = "what this is for" },
            Info("amount", "Amount", FieldKind.Money),
            Info("status", "Status")
        ],
        RowTitle = o => Values.Text(o, "narration"),
        RowSubtitle = o => Values.Join(" · ", Values.Text(o, "serialNumber"), Values.ShortDate(Values.Date(o, "date"))),
        RowTrailing = o => Values.Money(o, "amount")
    };

    /// <summary>
    /// Maps the loaded voucher's voucherType to the route segment used by the reverse call, for
    /// example "Payment" gives "payments". Any other value, including a missing or empty one, falls
    /// through to "journal".
    /// </summary>
    private static string Book(FormContext form) => form.Text("voucherType") switch
    {
        "Receipt" => "receipts",
        "Payment" => "payments",
        "Contra" => "contra",
        _ => "journal"
    };

    /// <summary>
    /// Reverses the open voucher in four checked steps: record loaded, still posted and not a
    /// mirror, a parsable date, then a non-blank reason. Any failed check shows an error and stops
    /// before anything is posted.
    /// </summary>
    private static async Task ReverseAsync(FormContext form)
    {
        // A new, unsaved form has no RecordId, so there is nothing to reverse yet.
        if (form.RecordId is not { } id || form.Loaded is null)
        {
            form.Say("Open the posted voucher to reverse it.", true);
            return;
        }

        // The && binds tighter than ||, so this rejects any status other than "Posted", or a
        // voucher whose isReversal is a JSON true. A missing or non-boolean isReversal makes the
        // ?. chain null, which is not == true, so such a voucher is treated as an original.
        if (Values.Text(form.Loaded, "status") != "Posted" ||
            (form.Loaded["isReversal"] as JsonValue)?.TryGetValue<bool>(out var mirror) == true && mirror)
        {
            form.Say("Only a posted voucher that is not itself a reversal can be reversed.", true);
            return;
        }

        // The date prompt is pre-filled with today's date in DateEntry's display form.
        var entry = await form.Prompt(
            $"Reverse {Values.Text(form.Loaded, "serialNumber")}",
            "Reversal date. A mirror voucher with debit and credit swapped is posted on it; nothing is deleted.",
            DateEntry.Show(DateTime.Today));
        // A null answer from the prompt is taken as the user cancelling, so it returns without any
        // message.
        if (entry is null)
        {
            return;
        }

        // The typed text is parsed against today's date. The third argument is DateTime.Today, and
        // the parsed value is what is sent.
        if (!DateEntry.TryParse(entry, default, DateTime.Today, out var date))
        {
            form.Say("That reversal date is not a date.", true);
            return;
        }

        // The reason prompt starts empty. Unlike the date prompt, a null answer here is not
        // treated as a silent cancel: IsNullOrWhiteSpace catches it together with blank input and
        // shows the error.
        var reason = await form.Prompt(
            $"Reverse {Values.Text(form.Loaded, "serialNumber")}",
            "Why is it being reversed?",
            string.Empty);
        if (string.IsNullOrWhiteSpace(reason))
        {
            form.Say("Give the reason for the reversal.", true);
            return;
        }

        // The date is sent as year-month-day text and the reason is trimmed. The serial number in
        // the message is read from the server's reply, the mirror voucher, not from the original.
        var reversed = await form.Post(
            $"api/v1/accounting/{Book(form)}/{id}/reverse",
            new JsonObject { ["date"] = date.ToString("yyyy-MM-dd"), ["reason"] = reason.Trim() });
        form.Done($"Reversed - mirror voucher {Values.Text(reversed, "serialNumber")} posted.");
    }

    /// <summary>A fresh voucher with the same lines and narration - nothing copied carries the
    /// posting: the number, the status and the date are not taken over.</summary>
    private static Task CopyAsNewAsync(FormContext form)
    {
        // Copies only header values that do not belong to the posting. serialNumber, date and
        // status are left out, so the new voucher gets its own.
        var copy = new JsonObject();
        foreach (var name in new[] { "settlementHeadId", "counterHeadId", "amount", "narration", "referenceNo", "costCentreId" })
        {
            // DeepClone is needed because a System.Text.Json node can belong to only one parent,
            // so adding the form's own node to copy would throw. A field the form has no value for
            // is stored as a JSON null.
            copy[name] = form.Get(name)?.DeepClone();
        }

        // The lines are passed on together with the header, so a receipt or payment keeps its
        // accounts and amounts. A contra voucher's amount travels in the header list above.
        form.StartNew(copy, form.GetLines());
        form.Say("A new voucher copied from this one - check the date and post it.", false);
        return Task.CompletedTask;
    }

    /// <summary>
    /// True only when the loaded record has isSystem as a JSON boolean true. A new record (Loaded
    /// null) or a missing flag counts as not system.
    /// </summary>
    private static bool IsSystem(FormContext form) =>
        (form.Loaded?["isSystem"] as JsonValue)?.TryGetValue<bool>(out var system) == true && system;

    /// <summary>Cost Centre has no status: it can be renamed, but one that came with the books
    /// cannot be deactivated.</summary>
    private static Task CentreRules(FormContext form)
    {
        // A system cost centre keeps its name and code editable, but Active is locked.
        var system = IsSystem(form);
        form.Enable("isActive", !system);
        // The note is shown only when Changed is the empty string, not after an edit to a named
        // field, so it is not repeated on every edit.
        if (system && form.Changed == string.Empty)
        {
            form.Say("This cost centre came with the books: it can be renamed but not deactivated.", false);
        }

        return Task.CompletedTask;
    }

    /// <summary>A sub-group takes its type - Asset, Liability, Income or Expense - from the group
    /// it sits in, and only a main group picks its own. A system group is renamed, not moved or
    /// retyped.</summary>
    private static async Task GroupRules(FormContext form)
    {
        // The rules below run again when fields change. Fields are enabled from the current state
        // each time, not only once.
        var system = IsSystem(form);

        // The parent is looked up in the full account-groups list by id. If it is not found,
        // nothing is copied.
        if (form.Id("parentGroupId") is { } parentId)
        {
            var parent = (await form.All("account-groups")).FirstOrDefault(g => Values.Int(g, "id") == parentId);
            // The type is copied only when parentGroupId itself was just changed, so opening a
            // saved group does not overwrite its stored type. For example, picking a parent of
            // type Asset sets accountType to "Asset".
            if (parent is not null && form.Changed == "parentGroupId")
            {
                form.Set("accountType", Values.Text(parent, "accountType"));
            }
        }

        // Type can be chosen only on a main group: it is locked once a parent is set, and always
        // locked on a system group.
        form.Enable("accountType", !system && form.Id("parentGroupId") is null);
        form.Enable("parentGroupId", !system);
        form.Enable("isActive", !system);
        if (system && form.Changed == string.Empty)
        {
            form.Say("This group came with the books: it can be renamed, but its type, its place in the chart and its active state are fixed.", false);
        }
    }

    /// <summary>An account takes its type from its group. Only an asset account can be cash or
    /// bank; any other account is set back to none.</summary>
    private static async Task HeadRules(FormContext form)
    {
        // kind stays empty unless a group is picked and found. That empty value later both skips
        // the cash/bank reset and disables the Cash / Bank choice.
        var system = IsSystem(form);

        var kind = string.Empty;
        if (form.Id("accountGroupId") is { } groupId)
        {
            var group = (await form.All("account-groups")).FirstOrDefault(g => Values.Int(g, "id") == groupId);
            kind = group is null ? string.Empty : Values.Text(group, "accountType");

            // The type follows the group only when one is picked: clearing the group keeps the
            // last type, so the account still has one to judge it by until it is filed again.
            if (form.Changed is not null && kind.Length > 0)
            {
                // Pushes the group's type into the read-only Type field on any run where Changed
                // is not null, including loading a saved account, so Type always matches the
                // current group.
                form.Set("accountType", kind);
            }
        }

        // A known non-Asset group forces cash/bank back to "None". For example, a group of type
        // Expense with cashBankKind "Bank" becomes "None". An empty or already "None" choice is
        // left alone.
        if (kind.Length > 0 && kind != "Asset" && form.Text("cashBankKind") is not ("None" or ""))
        {
            form.Set("cashBankKind", "None");
        }

        // Cash / Bank is editable only when the group is known to be Asset and the account is not
        // a system one.
        form.Enable("cashBankKind", !system && kind == "Asset");
        form.Enable("accountGroupId", !system);
        form.Enable("isActive", !system);
        if (system && form.Changed == string.Empty)
        {
            form.Say("This account came with the books: it can be renamed, but its group, its cash/bank kind and its active state are fixed.", false);
        }
    }

    /// <summary>
    /// Cost centres have no Rules beyond CentreRules and are the lookup source for every voucher's
    /// Cost Centre field.
    /// </summary>
    private static EntityDef CostCentres() => new()
    {
        Module = "Accounting",
        Key = "cost-centres", Title = "Cost centre", Plural = "Cost Centres",
        Icon = "cost_centre", Route = "/accounting/cost-centres",
        Rules = CentreRules,
        Description = "Departments the entries are charged to.",
        Remote = new RemoteResource<CostCentreRequest, CostCentreDto>("cost-centres", "CC", a => a.CostCentres),
        Fields =
        [
            Info("serialNumber", "Cost Centre No"),
            new Field { Name = "code", Label = "Code", Required = true, Hint = "e.g. PHARM" },
            new Field { Name = "name", Label = "Name", Required = true, Hint = "e.g. Pharmacy" },
            new Field { Name = "isActive", Label = "Active", Kind = FieldKind.Bool, DefaultText = "true" }
        ],
        RowTitle = o => Values.Text(o, "name"),
        RowSubtitle = o => Values.Join(" · ", Values.Text(o, "serialNumber"), Values.Text(o, "code")),
        RowTrailing = o => Values.Bool(o, "isActive") ? string.Empty : "Inactive"
    };

    /// <summary>
    /// Groups look up their own resource for the parent, and GroupRules keeps the type in line with
    /// that parent.
    /// </summary>
    private static EntityDef Groups() => new()
    {
        Module = "Accounting",
        Key = "account-groups", Title = "Account group", Plural = "Account Groups",
        Icon = "category", Route = "/accounting/account-groups",
        Rules = GroupRules,
        Description = "The chart of accounts: groups and sub-groups.",
        Remote = new RemoteResource<AccountGroupRequest, AccountGroupDto>("account-groups", "AG", a => a.AccountGroups),
        Fields =
        [
            Info("serialNumber", "Group No"),
            new Field { Name = "code", Label = "Code", Required = true, Hint = "e.g. 1200" },
            new Field { Name = "name", Label = "Name", Required = true, Hint = "e.g. Bank Accounts" },
            new Field
            {
                Name = "parentGroupId", Label = "Inside Group", Kind = FieldKind.Lookup,
                LookupResource = "account-groups", LookupDisplay = CodeName,
                Nullable = true, Hint = "none - a main group"
            },
            new Field
            {
                Name = "accountType", Label = "Type", Kind = FieldKind.Choice,
                Choices = AccountingChoices.AccountTypes, DefaultText = "Expense"
            },
            new Field { Name = "isActive", Label = "Active", Kind = FieldKind.Bool, DefaultText = "true" }
        ],
        RowTitle = o => Values.Text(o, "name"),
        RowSubtitle = o => Values.Join(" · ", Values.Text(o, "serialNumber"), Values.Text(o, "code"), Values.Text(o, "parentGroupName")),
        RowTrailing = o => Values.Text(o, "accountType")
    };

    /// <summary>
    /// Ledger accounts feed every voucher's cash-or-bank pick. Their list row shows "Cash" or
    /// "Bank" in place of the account type when the account is marked so.
    /// </summary>
    private static EntityDef Heads() => new()
    {
        Module = "Accounting",
        Key = "account-heads", Title = "Ledger account", Plural = "Ledger Accounts",
        Icon = "list", Route = "/accounting/accounts",
        Rules = HeadRules,
        Description = "The accounts that vouchers debit and credit.",
        Remote = new RemoteResource<AccountHeadRequest, AccountHeadDto>("account-heads", "AH", a => a.AccountHeads),
        Fields =
        [
            Info("serialNumber", "Account No"),
            new Field { Name = "code", Label = "Code", Required = true, Hint = "e.g. 4010" },
            new Field { Name = "name", Label = "Name", Required = true, Hint = "e.g. Patient Receipts" },
            new Field
            {
                Name = "accountGroupId", Label = "Group", Kind = FieldKind.Lookup,
                LookupResource = "account-groups", LookupDisplay = CodeName,
                Required = true, Hint = "pick the group"
            },
            new Field
            {
                Name = "cashBankKind", Label = "Cash / Bank", Kind = FieldKind.Choice,
                Choices = AccountingChoices.CashBankKinds, DefaultText = "None"
            },
            Info("accountType", "Type"),
            new Field { Name = "description", Label = "Description", Hint = "optional" },
            new Field { Name = "isActive", Label = "Active", Kind = FieldKind.Bool, DefaultText = "true" }
        ],
        RowTitle = o => Values.Text(o, "name"),
        RowSubtitle = o => Values.Join(" · ", Values.Text(o, "serialNumber"), Values.Text(o, "code"), Values.Text(o, "accountGroupName")),
        RowTrailing = o => Values.Text(o, "cashBankKind") is "Cash" or "Bank"
            ? Values.Text(o, "cashBankKind")
            : Values.Text(o, "accountType")
    };

    /// <summary>
    /// A bank account may be saved without a ledger account; the hint says one is then created on
    /// save. The lookup offers only ledger accounts marked "Bank".
    /// </summary>
    private static EntityDef Banks() => new()
    {
        Module = "Accounting",
        Key = "bank-accounts", Title = "Bank account", Plural = "Bank Accounts",
        Icon = "bank", Route = "/accounting/bank-accounts",
        Rules = BankRules,
        Description = "The organisation's bank accounts.",
        Remote = new RemoteResource<BankAccountRequest, BankAccountDto>("bank-accounts", "BA", a => a.BankAccounts),
        Fields =
        [
            Info("serialNumber", "Bank Account No"),
            new Field { Name = "bankName", Label = "Bank", Required = true, Hint = "e.g. State Bank of India" },
            new Field { Name = "branch", Label = "Branch", Hint = "branch or town" },
            new Field { Name = "accountNumber", Label = "Account Number", Hint = "as on the passbook" },
            new Field { Name = "ifscCode", Label = "IFSC", Hint = "11 characters" },
            new Field
            {
                Name = "accountHeadId", Label = "Ledger Account", Kind = FieldKind.Lookup,
                LookupResource = "account-heads", LookupDisplay = HeadChoice,
                LookupWhere = o => Values.Text(o, "cashBankKind") == "Bank",
                Nullable = true, Hint = "empty - one is created on save"
            },
            new Field { Name = "isActive", Label = "Active", Kind = FieldKind.Bool, DefaultText = "true" }
        ],
        RowTitle = o => Values.Text(o, "bankName"),
        RowSubtitle = o => Values.Join(" · ", Values.Text(o, "serialNumber"), Values.Text(o, "accountNumber"), Values.Text(o, "accountHeadName")),
        RowTrailing = o => Values.Bool(o, "isActive") ? string.Empty : "Inactive"
    };

    /// <summary>
    /// Editing is read on each run, so a new bank account can choose its ledger account but a saved
    /// one cannot.
    /// </summary>
    private static Task BankRules(FormContext form)
    {
        // The account a book is bound to is made on create and fixed after - an edit's account can
        // never be picked away from its book.
        form.Enable("accountHeadId", !form.Editing);
        return Task.CompletedTask;
    }

    /// <summary>
    /// An instance property initializer, so every AccountingCatalog builds its own list of new
    /// definitions. Receipts and payments differ only in key, prefix, texts and the BestApi client
    /// picked, for example "receipts" giving Key "acct-receipts" and Route "/accounting/receipts".
    /// </summary>
    public IReadOnlyList<EntityDef> All { get; } =
    [
        Voucher("receipts", "Receipt voucher", "Receipt Vouchers", "money_in", "RV",
            "Money received into cash or a bank account.", "Received into", a => a.ReceiptVouchers),
        Voucher("payments", "Payment voucher", "Payment Vouchers", "money_out", "PV",
            "Money paid out of cash or a bank account.", "Paid from", a => a.PaymentVouchers),
        Contra(),
        Journal(),
        CostCentres(),
        Groups(),
        Heads(),
        Banks()
    ];
}
