/*
 * Exercises the mobile libraries end to end on a fresh Office. The SessionService is built from a
 * MAUI app with the contracting, HR and accounting modules. The tests cover sign-in and sign-out,
 * the offline store, list and landing pages, entry forms and the invoice advances panel. They take
 * the phone offline through Device.NetworkAccess and drive controls by finding them in the visual
 * tree and setting their text. They poll with Until because pages update asynchronously. Tests
 * that need the office's data sign in through SignedInAsync; several form and offline-save tests
 * never sign in. Tests in this assembly run one at a time.
 */
using System.Text.Json.Nodes;
using Best.Api.Contracts;
using Best.ApiClient;
using Best.Desktop.Pages.Panels;
using Best.Mobile.Accounting;
using Best.Mobile.Contracting;
using Best.Mobile.Core;
using Best.Mobile.Core.Model;
using Best.Mobile.Core.Pages;
using Best.Mobile.Core.Services;
using Best.Mobile.HumanResource;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mobile.Tests;

/// <summary>The mobile libraries' jobs, on a session composed as the desktop program composes it:
/// the three modules registered on a MAUI app and one SessionService over them.</summary>
public sealed class MobileTests : IAsyncLifetime
{
    /// <summary>
    /// Tests set its NetworkAccess to None to save as if offline, and back to Internet before
    /// syncing.
    /// </summary>
    private readonly Device device = new();
    private Office office = null!;
    private SessionService session = null!;

    public async Task InitializeAsync()
    {
        office = await Office.StartAsync();
        // Each test gets a new app with the three modules registered as the desktop program
        // registers them, and a session over them.
        var builder = MauiApp.CreateBuilder().UseBestContracting().UseBestHumanResource().UseBestAccounting();
        builder.Services.AddSingleton<SessionService>();
        session = builder.Build().Services.GetRequiredService<SessionService>();
    }

    public async Task DisposeAsync()
    {
        // The store stays open, as it does for the session's life: a sync that has just ended
        // still has the session count its rejected changes in it.
        await Settled();
        await office.DisposeAsync();
    }

    private async Task Settled()
    {
        // Waits up to 5 s (500 × 10 ms) for the sync engine to stop. It does not fail if the
        // engine is still running after that.
        for (var i = 0; session.Engine.IsRunning && i < 500; i++) await Task.Delay(10);
    }

    private async Task SignedInAsync()
    {
        // The sign-in's own sync starts on the thread pool and may not be running yet when the
        // sign-in returns, so its end is awaited: then the office's records are in.
        var synced = new TaskCompletionSource();
        // Subscribed before signing in, so a sync that ends quickly is not missed. TrySetResult
        // lets later syncs pass without throwing.
        session.Synced += (_, _) => synced.TrySetResult();
        await session.SignInAsync(office.Url, "admin@example.com", "secret", true);
        // Fails with a timeout if no sync ends within 10 s.
        await synced.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await Settled();
    }

    /// <summary>
    /// Throws if the session has no entity with that key.
    /// </summary>
    private EntityDef Def(string key) => session.Entities.First(d => d.Key == key);

    /// <summary>
    /// Lists every descendant of root, each child before its own descendants.
    /// </summary>
    private static IEnumerable<IVisualTreeElement> Tree(IVisualTreeElement root) =>
        root.GetVisualChildren().SelectMany(c => Tree(c).Prepend(c));

    private static async Task Until(Func<bool> done)
    {
        // Polls every 20 ms for up to 6 s, then asserts. A condition that is never met fails the
        // test instead of hanging it.
        for (var i = 0; !done() && i < 300; i++) await Task.Delay(20);
        Assert.True(done());
    }

    [Fact]
    public async Task SignsInWithServerSettingsThenOut()
    {
        var signedOut = false;
        session.SignedOut += (_, _) => signedOut = true;

        await SignedInAsync();

        Assert.Equal("admin@example.com", session.Current?.Email);
        // The date pattern, the screens the admin may open and the right to work offline all come
        // from the office at sign-in. Suppliers may be opened; invoices may not.
        Assert.Equal("dd/MM/yyyy", AppFormats.DatePattern);
        Assert.True(session.CanOpen("/contracting/suppliers"));
        Assert.False(session.CanOpen("/contracting/invoices"));
        Assert.True(session.CanWorkOffline("admin@example.com"));

        await session.SignOutAsync();

        Assert.True(signedOut);
        Assert.Null(session.Current);
        // Signing out tells the office exactly once.
        Assert.Equal(1, office.SignOuts);
    }

    [Fact]
    public async Task AccountWithoutAdminRoleIsSignedBackOut()
    {
        // The clerk's sign-in is refused as forbidden. The session signs that account out again
        // (one sign-out at the office) and keeps no current user.
        var refused = await Assert.ThrowsAsync<ApiException>(() => session.SignInAsync(office.Url, "clerk@example.com", "secret", true));

        Assert.True(refused.IsForbidden);
        Assert.Null(session.Current);
        Assert.Equal(1, office.SignOuts);
    }

    [Fact]
    public async Task AnotherAccountIsRefusedWhileChangesWait()
    {
        await SignedInAsync();
        await session.SignOutAsync();
        // Working offline as the admin and saving a supplier leaves one change waiting in the
        // store.
        session.WorkOffline(office.Url, "admin@example.com");
        await session.Data.SaveAsync("suppliers", null, new JsonObject { ["name"] = "Made offline" });
        await Settled();

        // Signing in as another account is refused while that change waits. The message names the
        // account the change belongs to, and the change stays pending.
        var refused = await Assert.ThrowsAsync<ApiException>(() => session.SignInAsync(office.Url, "other@example.com", "secret", true));

        Assert.Contains("admin@example.com", refused.Message);
        Assert.Single(await session.Store.PendingAsync());
    }

    [Fact]
    public async Task ListPagesAndSearchesTheOfflineCopy()
    {
        // Thirty suppliers, with the 17th named Zenith Cement, so the search has exactly one match
        // with a known id.
        for (var i = 1; i <= 30; i++) office.Add(i == 17 ? "Zenith Cement" : $"Supplier {i}");
        await SignedInAsync();
        var page = new EntityListPage(session, Def("suppliers"));
        // A page appears once it is in a window of an application.
        _ = new Window(page) { Parent = new Application() };
        page.SendAppearing();
        var list = Tree(page).OfType<CollectionView>().Single();
        List<RowVm> Rows() => [.. ((IEnumerable<RowVm>)list.ItemsSource)];

        // The first page shows 25 rows, and reaching the end of the list loads the remaining five.
        await Until(() => Rows().Count == 25);
        list.RemainingItemsThresholdReachedCommand.Execute(null);
        await Until(() => Rows().Count == 30);

        // A lower-case search finds the mixed-case name in the offline copy.
        Tree(page).OfType<Entry>().First().Text = "zenith";

        await Until(() => Rows() is [{ Title: "Zenith Cement", Id: 17 }]);
    }

    [Fact]
    public async Task ModuleLandingShowsUngroupedScreensAndEachGroupWhereTheMenuHasIt()
    {
        // The menu's screens for one module: Overview ungrouped, then the groups in the order
        // Books, Goods, Books again.
        MenuPageDto Screen(string caption, string? group) => new(caption, "", "/reports/" + caption, "report", false, group);
        office.Menu = [new MenuModuleDto("reports", "Reports", "", "/reports", "report",
            [Screen("Overview", null), Screen("Day Book", "Books"), Screen("Stock List", "Goods"), Screen("Ledger", "Books")])];
        await SignedInAsync();
        var landing = new ModuleLandingPage(session, new WebModule(session.Menu![0]));
        // The card grids are arranged at 880 by 400 so their labels are laid out and visible.
        foreach (var grid in Tree(landing).OfType<CardGrid>().ToList()) ((IView)grid).Arrange(new Rect(0, 0, 880, 400));

        string[] words = ["Overview", "Books", "Day Book", "Goods", "Stock List", "Ledger"];
        // A group heading is shown each time the menu turns to that group. So Books appears before
        // Day Book, and again before Ledger once Goods has come between them.
        Assert.Equal(["Overview", "Books", "Day Book", "Goods", "Stock List", "Books", "Ledger"],
            Tree(landing).OfType<Label>().Where(l => l.IsVisible && words.Contains(l.Text)).Select(l => l.Text));
    }

    [Fact]
    public async Task FormRefusesEmptyRequiredFieldThenQueuesAndSyncsTheSave()
    {
        await SignedInAsync();
        var form = new EntityForm(session, Def("suppliers"), null);
        await form.EnsureLoadedAsync();
        string? said = null;
        form.Saved += message => said = message;

        // Saving with Name empty raises no Saved event, shows the validation message and queues
        // nothing.
        await form.SaveAsync();

        Assert.Null(said);
        Assert.Contains(Tree(form).OfType<Label>(), l => l.IsVisible && l.Text == "The Name field is required.");
        Assert.Empty(await session.Store.ChangesAsync());

        // Offline, the save is kept on the phone. Once back online, the sync sends it and the
        // change log empties, leaving the supplier at the office as id 1.
        device.NetworkAccess = NetworkAccess.None;
        form.SetValue("name", "Acme Traders");
        await form.SaveAsync();
        await Settled();
        device.NetworkAccess = NetworkAccess.Internet;
        await session.SyncAsync();

        Assert.Contains("kept on this phone", said);
        Assert.Empty(await session.Store.ChangesAsync());
        Assert.Equal("Acme Traders", office.Find(1)?.Name);
    }

    [Fact]
    public async Task JournalLineTakesOneSideAndBlankLinesAreNotSent()
    {
        var form = new EntityForm(session, Def("acct-journal"), null);
        await form.EnsureLoadedAsync();
        var lines = Tree(form).OfType<VoucherLinesEditor>().Single();
        // The form loads without signing in. It gets one line holding a credit of 250 and one
        // blank line.
        lines.Load([new JsonObject { ["accountHeadId"] = 4, ["credit"] = 250 }, new JsonObject()]);

        // Typing 250 into the first numeric box, the debit, moves the line to the debit side and
        // zeroes its credit. The blank line is left out of ToJson.
        Tree(lines).OfType<Entry>().First(e => e.Keyboard == Keyboard.Numeric).Text = "250";

        var line = Assert.Single(lines.ToJson()).AsObject();
        Assert.Equal(250m, Values.Number(line, "debit"));
        Assert.Equal(0m, Values.Number(line, "credit"));
    }

    [Fact]
    public async Task JournalLineEmptiesTheOtherSidesBox()
    {
        var form = new EntityForm(session, Def("acct-journal"), null);
        await form.EnsureLoadedAsync();
        var lines = Tree(form).OfType<VoucherLinesEditor>().Single();
        lines.Load([new JsonObject { ["accountHeadId"] = 4, ["credit"] = 250 }]);
        var boxes = Tree(lines).OfType<Entry>().Where(e => e.Keyboard == Keyboard.Numeric).ToList();

        // Typing a debit empties the credit box on screen, not only the value behind it.
        boxes[0].Text = "250";

        Assert.Equal(string.Empty, boxes[1].Text);
    }

    [Fact]
    public async Task PurchaseBillSavedOfflineCarriesItsTax()
    {
        // The session is not signed in, so the save is queued and worked out locally. Taxable is
        // 10000 - 500 = 9500, CGST and SGST are 9% of that, 855 each, and the amount is 9500 + 855
        // + 855 + 100 other charges = 11310.
        var saved = await session.Data.SaveAsync("purchase-bills", null, new JsonObject
        {
            ["projectId"] = 1, ["supplierId"] = 1, ["basicAmount"] = 10000m, ["discount"] = 500m,
            ["cgstRate"] = 9m, ["sgstRate"] = 9m, ["igstRate"] = 0m, ["otherChargesAmount"] = 100m,
        });

        Assert.True(saved.Queued);
        Assert.Equal(9500m, Values.Number(saved.Record, "taxableAmount"));
        Assert.Equal(855m, Values.Number(saved.Record, "cgstAmount"));
        Assert.Equal(855m, Values.Number(saved.Record, "sgstAmount"));
        Assert.Equal(11310m, Values.Number(saved.Record, "amount"));
    }

    [Fact]
    public async Task PurchaseBillWithSeveralRatesSavedOfflineTakesItsTaxFromTheRows()
    {
        // With severalRates the rows decide the tax. Taxable is 5000 + 2000 = 7000. CGST is 14% of
        // 5000 plus 2.5% of 2000, 700 + 50 = 750, and SGST is the same. The amount is 7000 + 750 +
        // 750 = 8500.
        var saved = await session.Data.SaveAsync("purchase-bills", null, new JsonObject
        {
            ["projectId"] = 1, ["supplierId"] = 1, ["severalRates"] = true, ["basicAmount"] = 5000m,
            ["cgstRate"] = 9m, ["sgstRate"] = 9m, ["igstRate"] = 0m,
            ["taxLines"] = new JsonArray
            {
                new JsonObject { ["taxableAmount"] = 5000m, ["cgstRate"] = 14m, ["sgstRate"] = 14m, ["igstRate"] = 0m },
                new JsonObject { ["taxableAmount"] = 2000m, ["cgstRate"] = 2.5m, ["sgstRate"] = 2.5m, ["igstRate"] = 0m },
            },
        });

        Assert.Equal(7000m, Values.Number(saved.Record, "taxableAmount"));
        Assert.Equal(750m, Values.Number(saved.Record, "cgstAmount"));
        Assert.Equal(8500m, Values.Number(saved.Record, "amount"));
    }

    [Fact]
    public async Task InterStateInvoiceSavedOfflineCarriesItsIgst()
    {
        // Inter-state, the single line's 1000 takes 18% IGST, which is 180, for a total of 1180.
        // All of it is outstanding, since nothing has been received.
        var saved = await session.Data.SaveAsync("invoices", null, new JsonObject
        {
            ["projectId"] = 1, ["includesGst"] = true, ["interState"] = true,
            ["cgstPercent"] = 0m, ["sgstPercent"] = 0m, ["igstPercent"] = 18m,
            ["lines"] = new JsonArray { new JsonObject { ["description"] = "Plastering", ["quantity"] = 1m, ["rate"] = 1000m } },
        });

        Assert.True(saved.Queued);
        Assert.Equal(180m, Values.Number(saved.Record, "igstAmount"));
        Assert.Equal(1180m, Values.Number(saved.Record, "totalAmount"));
        Assert.Equal(1180m, Values.Number(saved.Record, "amountOutstanding"));
    }

    [Fact]
    public async Task InvoiceWithSeveralRatesSavedOfflineTaxesEachLineAtItsOwnRate()
    {
        // Each line's gstPercent is split evenly between CGST and SGST. 9% of 1000 plus 2.5% of
        // 1000 gives CGST 115. The total is 2000 + 115 + 115 = 2230, and the header's 9% + 9% is
        // not used.
        var saved = await session.Data.SaveAsync("invoices", null, new JsonObject
        {
            ["projectId"] = 1, ["includesGst"] = true, ["severalRates"] = true, ["cgstPercent"] = 9m, ["sgstPercent"] = 9m,
            ["lines"] = new JsonArray
            {
                new JsonObject { ["description"] = "Plastering", ["quantity"] = 1m, ["rate"] = 1000m, ["gstPercent"] = 18m },
                new JsonObject { ["description"] = "Tiles", ["quantity"] = 1m, ["rate"] = 1000m, ["gstPercent"] = 5m },
            },
        });

        Assert.Equal(115m, Values.Number(saved.Record, "cgstAmount"));
        Assert.Equal(2230m, Values.Number(saved.Record, "totalAmount"));
    }

    [Fact]
    public async Task UntouchedBlankFormHasNothingUnsaved()
    {
        // A blank receipt form starts with nothing unsaved; setting an amount marks it as changed.
        var form = new EntityForm(session, Def("receipts"), null);
        await form.EnsureLoadedAsync();

        Assert.False(form.HasUnsavedWork);
        form.SetValue("amount", 500m);
        Assert.True(form.HasUnsavedWork);
    }

    [Fact]
    public async Task AdvancesPanelSetsTheTickedAdvanceAgainstTheInvoiceTotal()
    {
        // An invoice of 182664 with nothing received, and one advance receipt of 50000 on offer.
        office.Invoices.Add(new InvoiceDto(1, "INV0001", 0, "", 3, "Asha Builders", null, DateTime.Today, false, 0, 0,
            182664m, 0, 0, 182664m, 0, 182664m, null, true, [], DateTime.UtcNow, null));
        office.Advances.Add(new AdvanceReceiptDto(7, "R0007", DateTime.Today, 50000m, "ADVANCE"));
        await SignedInAsync();
        var form = new EntityForm(session, Def("invoices"), 1);
        var panel = new InvoiceAdvancesPanel(session, form);
        await form.EnsureLoadedAsync();
        await Until(() => Tree(panel).OfType<CheckBox>().Any());

        // Ticking the advance gives this totals text: 182664 less 50000 leaves 132664, with two
        // spaces before each amount.
        Tree(panel).OfType<CheckBox>().Single().IsChecked = true;

        Assert.Equal($"Invoice total  {Values.Money(182664m)}\nLess: advance adjusted  {Values.Money(50000m)}\nBalance due  {Values.Money(132664m)}",
            Tree(panel).OfType<Label>().Single(l => l.Text?.StartsWith("Invoice total") == true).Text);
    }

    [Fact]
    public async Task AdvancesPanelFollowsTheTotalALineChangeGives()
    {
        // A 20000 invoice with one Plastering line, and a 25000 advance, larger than the invoice.
        office.Invoices.Add(new InvoiceDto(1, "INV0001", 0, "", 3, "Asha Builders", null, DateTime.Today, false, 0, 0,
            20000m, 0, 0, 20000m, 0, 20000m, null, true, [new DocumentLineDto(1, 1, false, "Plastering", 1, null, 20000m, 20000m)], DateTime.UtcNow, null));
        office.Advances.Add(new AdvanceReceiptDto(7, "R0007", DateTime.Today, 25000m, "ADVANCE"));
        await SignedInAsync();
        var form = new EntityForm(session, Def("invoices"), 1);
        var panel = new InvoiceAdvancesPanel(session, form);
        await form.EnsureLoadedAsync();
        await Until(() => Tree(panel).OfType<CheckBox>().Any());
        Tree(panel).OfType<CheckBox>().Single().IsChecked = true;

        var rate = Tree(form).OfType<Entry>().Single(e => e.Placeholder == "Rate");
        string Totals() => Tree(panel).OfType<Label>().Single(l => l.Text?.StartsWith("Invoice total") == true).Text;
        rate.Text = "45000";
        // Waiting for the first new total to show keeps the second change from arriving before the
        // first has been handled.
        await Until(() => Totals().StartsWith($"Invoice total  {Values.Money(45000m)}"));

        rate.Text = "60000";

        // At a total of 60000, the whole 25000 advance is set off, leaving 35000 due.
        await Until(() => Totals() == $"Invoice total  {Values.Money(60000m)}\nLess: advance adjusted  {Values.Money(25000m)}\nBalance due  {Values.Money(35000m)}");
    }

    [Fact]
    public async Task InvoiceSavedWhileTheAdvancesCannotBeReadKeepsItsAdjustedAdvance()
    {
        // The saved invoice already has receipt 7 adjusted against it, and the office fails to
        // list advances.
        office.Invoices.Add(new InvoiceDto(1, "INV0001", 1, "Tower", 3, "Asha Builders", null, DateTime.Today, false, 0, 0,
            20000m, 0, 0, 20000m, 0, 20000m, null, true, [new DocumentLineDto(1, 1, false, "Plastering", 1, null, 20000m, 20000m)], DateTime.UtcNow, null,
            AdjustedReceiptIds: [7]));
        office.Advances.Add(new AdvanceReceiptDto(7, "R0007", DateTime.Today, 5000m, "ADVANCE"));
        office.AdvancesDown = true;
        await SignedInAsync();
        // The invoice's project is put into the local store as a server record, for the form to
        // read.
        await session.Store.UpsertServerAsync("projects", new JsonObject { ["id"] = 1, ["name"] = "Tower", ["customerId"] = 3 }, "tower");
        var form = new EntityForm(session, Def("invoices"), 1);
        var panel = new InvoiceAdvancesPanel(session, form);
        await form.EnsureLoadedAsync();
        await Until(() => Tree(panel).OfType<Label>().Any(l => l.Text?.StartsWith("Invoice total") == true));

        device.NetworkAccess = NetworkAccess.None;
        // Saved offline, the queued change still carries receipt 7, even though the panel could
        // not load the advances.
        await form.SaveAsync();

        var change = Assert.Single(await session.Store.ChangesAsync("invoices"));
        Assert.Equal("[7]", change.Payload["adjustedReceiptIds"]?.ToJsonString());
    }

    [Fact]
    public async Task ReopenedInvoiceKeepsWhatWasReceivedWhenALineChangesItsTotal()
    {
        // A reopened invoice: 210040 total, 50000 received, 160040 outstanding.
        office.Invoices.Add(new InvoiceDto(1, "INV0001", 0, "", 3, "Asha Builders", null, DateTime.Today, false, 0, 0,
            210040m, 0, 0, 210040m, 50000m, 160040m, null, true, [new DocumentLineDto(1, 1, false, "Foundation", 1, null, 210040m, 210040m)], DateTime.UtcNow, null));
        await SignedInAsync();
        var form = new EntityForm(session, Def("invoices"), 1);
        await form.EnsureLoadedAsync();

        // Raising the total to 250000 keeps the 50000 received, so outstanding becomes 200000.
        Tree(form).OfType<Entry>().Single(e => e.Placeholder == "Rate").Text = "250000";

        await Until(() => (decimal?)form.Value("totalAmount") == 250000m);
        Assert.Equal(50000m, (decimal?)form.Value("amountReceived"));
        Assert.Equal(200000m, (decimal?)form.Value("amountOutstanding"));
    }

    [Fact]
    public async Task PreviewWritingALockedTaxAmountIsNotHeardAsTheUsersChange()
    {
        // An invoice with 9% + 9% GST: 20000 plus 1800 each gives 23600.
        office.Invoices.Add(new InvoiceDto(1, "INV0001", 0, "", 3, "Asha Builders", null, DateTime.Today, true, 9, 9,
            20000m, 1800m, 1800m, 23600m, 0, 23600m, null, true, [new DocumentLineDto(1, 1, false, "Plastering", 1, null, 20000m, 20000m)], DateTime.UtcNow, null));
        await SignedInAsync();
        var form = new EntityForm(session, Def("invoices"), 1);
        await form.EnsureLoadedAsync();
        var heard = new List<string>();
        form.FieldChanged += heard.Add;

        // After the rate change, the preview sets the total to 25000 and CGST to 0. That write is
        // not reported through FieldChanged as an edit.
        Tree(form).OfType<Entry>().Single(e => e.Placeholder == "Rate").Text = "25000";

        await Until(() => (decimal?)form.Value("totalAmount") == 25000m);
        Assert.Equal(0m, (decimal?)form.Value("cgstAmount"));
        Assert.DoesNotContain("cgstAmount", heard);
    }

    [Fact]
    public async Task ResetOfAnEditedRecordTheServerFailsToSendShowsTheFailure()
    {
        office.Invoices.Add(new InvoiceDto(1, "INV0001", 0, "", 3, "Asha Builders", null, DateTime.Today, false, 0, 0,
            20000m, 0, 0, 20000m, 0, 20000m, null, true, [], DateTime.UtcNow, null));
        await SignedInAsync();
        var form = new EntityForm(session, Def("invoices"), 1);
        await form.EnsureLoadedAsync();
        form.SetValue("notes", "Second floor");
        // After an edit, the office starts failing invoice reads. The reset's reload then fails,
        // and the form shows the HTTP status as its error.
        office.InvoicesDown = true;

        await form.ResetAsync();

        Assert.Contains(Tree(form).OfType<Label>(), l => l.IsVisible && l.Text == "500 Internal Server Error");
    }

    [Fact]
    public async Task BankAccountSavedWithTheLedgerLeftEmptyLeavesItToTheServer()
    {
        await SignedInAsync();
        var form = new EntityForm(session, Def("bank-accounts"), null);
        await form.EnsureLoadedAsync();
        string? said = null;
        form.Saved += message => said = message;

        // Only the bank name is filled in. The request the office receives holds just that name,
        // leaving the ledger to the server.
        form.SetValue("bankName", "State Bank of India");
        await form.SaveAsync();

        Assert.NotNull(said);
        Assert.Equal(new BankAccountRequest("State Bank of India"), office.BankCreated);
    }
}
