/*
 * Customer master page on the generic EntryPage base, which supplies the shared entry machinery;
 * this class fills in the customer query and search, copying, change detection, CSV import and
 * export columns. Loading a record starts a separate read of that customer's receipts and direct
 * purchases, which refreshes the view when it finishes. The Active switch in the grid saves that
 * one column on its own. Import matches each row to an existing customer by serial number, or else
 * by name and location, validates it, and saves every accepted row once at the end.
 */
using Contracting.Data;
using Contracting.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Best.Controls;
using Best.Core.Components;
using Best.Core.Entry;
using DevExpress.Blazor;

namespace Best.Components.Pages.ContractingModule
{
    [Authorize(Policy = "PageAccess")]
    public partial class Customers : EntryPage<Customer, ContractingDbContext>
    {
        /// <summary>
        /// Pairs each validated Customer property with the element id selector of its input box.
        /// </summary>
        private static readonly (string Property, string Selector)[] ValidatedFields =
        [
            (nameof(Customer.Name), "#customerNameInput"),
            (nameof(Customer.Gstin), "#customerGstinInput"),
            (nameof(Customer.Phone), "#customerPhoneInput"),
            (nameof(Customer.Email), "#customerEmailInput")
        ];

        // A customer's recent receipts - both its own and via its projects. Own
        // history only while editing an existing customer.
        private List<Receipt> customerReceipts = [];
        private List<ProjectExpense> customerPurchases = [];

        protected override string SequenceKey => "Customer";

        protected override string SerialPrefix => "C";

        protected override string EntityLabel => "customer";

        protected override string DisplayName(Customer entity) => entity.Name;

        protected override IQueryable<Customer> ApplySearch(IQueryable<Customer> query, string text)
        {
            // Escapes LIKE wildcards so they match literally, and '[' goes first so the brackets
            // added for '%' and '_' are not escaped again; "50%_off" becomes "%50[%][_]off%".
            string pattern = $"%{text.Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]")}%";
            return query.Where(c =>
                EF.Functions.Like(c.SerialNumber, pattern)
                || EF.Functions.Like(c.Name, pattern)
                || EF.Functions.Like(c.Location, pattern)
                || EF.Functions.Like(c.Phone, pattern)
                || EF.Functions.Like(c.Email, pattern)
                || EF.Functions.Like(c.Gstin, pattern)
                || EF.Functions.Like(c.Address, pattern));
        }

        /// <summary>
        /// Newest first, with Id breaking ties between rows created at the same instant so the
        /// order is stable.
        /// </summary>
        protected override IQueryable<Customer> Query(ContractingDbContext context) =>
            context.Customers
                .OrderByDescending(c => c.CreatedUtc)
                .ThenByDescending(c => c.Id);

        /// <summary>
        /// Not awaited, so the record opens at once and the two lists appear when StateHasChanged
        /// runs at the end of the load.
        /// </summary>
        protected override void OnEntityLoaded() => _ = LoadCustomerReceiptsAsync(Entity.Id);

        // Receipts recorded for the customer's projects plus receipts entered
        // with the customer chosen directly (no project attached).
        private async Task LoadCustomerReceiptsAsync(int customerId)
        {
            // Uses its own context, disposed when the method ends, and untracked reads because
            // these lists are only displayed.
            await using var context = await DbFactory.CreateDbContextAsync();
            // The first condition catches receipts entered against the customer directly; where
            // there is no project, the translated join leaves the second condition unmatched
            // instead of throwing.
            customerReceipts = await context.Receipts.AsNoTracking()
                .Where(r => r.CustomerId == customerId || r.Project!.CustomerId == customerId)
                .Include(r => r.Project)
                .Include(r => r.Proposal)
                .OrderByDescending(r => r.ReceiptDate)
                .ThenByDescending(r => r.Id)
                .ToListAsync();
            // Direct purchases expensed straight against the customer.
            customerPurchases = await context.ProjectExpenses.AsNoTracking()
                .Where(e => e.CustomerId == customerId && e.ExpenseType == ExpenseType.DirectPurchase)
                .OrderByDescending(e => e.ExpenseDate)
                .ThenByDescending(e => e.Id)
                .ToListAsync();
            // Needed because the load finishes outside any event the component would re-render
            // after on its own.
            StateHasChanged();
        }

        // Where a transaction page (and Back from it) returns to: this screen,
        // reopening the same customer record.
        private string BackQuery =>
            "&returnUrl=" + Uri.EscapeDataString(
                "/contracting/customers?open=" + Uri.EscapeDataString(Entity.SerialNumber ?? string.Empty))
            + "&returnCaption=Customers";

        /// <summary>
        /// Copies only the listed properties, so a new Customer property must be added here or it
        /// is lost when a record is copied.
        /// </summary>
        protected override Customer Clone(Customer source) => new()
        {
            Id = source.Id,
            SerialNumber = source.SerialNumber,
            CreatedUtc = source.CreatedUtc,
            UpdatedUtc = source.UpdatedUtc,
            Name = source.Name,
            Location = source.Location,
            Phone = source.Phone,
            Email = source.Email,
            Gstin = source.Gstin,
            Address = source.Address,
            IsActive = source.IsActive,
            CreatedDate = source.CreatedDate
        };

        /// <summary>
        /// Any change to these editable fields changes the string, while serial and timestamps do
        /// not; string.Join writes null as empty, so null and "" look the same.
        /// </summary>
        protected override string Fingerprint(Customer e) =>
            string.Join("|", e.Name, e.Location, e.Phone, e.Email, e.Gstin, e.Address, e.IsActive);

        // --- Import -----------------------------------------------------------

        public override bool SupportsImport => true;

        protected override async Task<ImportOutcome> ImportRowsAsync(ContractingDbContext context, CsvTable table)
        {
            // Each Has and Get call lists alternative header names that are accepted for the same
            // column.
            if (!table.Has("name", "customername"))
                throw new InvalidOperationException("The file must have a Name column.");

            var outcome = new ImportOutcome();
            // All customers are loaded once and stay tracked, so changes to matched rows are
            // written by the final save.
            var existing = await context.Customers.ToListAsync();

            foreach (var (rowNumber, fields) in table.Rows)
            {
                // A missing name becomes "", and the name match below compares against that.
                string name = table.Get(fields, "name", "customername") ?? string.Empty;
                string? serial = table.Get(fields, "serialno", "serial", "customerno");
                string? location = table.Get(fields, "location", "town");

                // Serial match first, and only when the row gives one; otherwise name plus
                // location, case-insensitive. With no location in the row the comparand falls back
                // to the customer's own location, so "Acme" matches the first Acme in any town;
                // with "Pune" it matches only an Acme whose location is Pune, and a null stored
                // location counts as "".
                var entity = existing.FirstOrDefault(c =>
                    !string.IsNullOrEmpty(serial) && string.Equals(c.SerialNumber, serial, StringComparison.OrdinalIgnoreCase))
                    ?? existing.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(c.Location ?? string.Empty, location ?? c.Location ?? string.Empty, StringComparison.OrdinalIgnoreCase));
                // Taken before the ??= below, which would hide whether a match was found.
                bool isNew = entity is null;
                entity ??= new Customer();

                entity.Name = name;
                // A missing column (null) keeps the stored value, while a present but blank cell
                // clears it to null; the four lines below follow the same rule.
                if (location is not null) entity.Location = NullIfBlank(location);
                if (table.Get(fields, "phone", "mobile") is { } p) entity.Phone = NullIfBlank(p);
                if (table.Get(fields, "email") is { } em) entity.Email = NullIfBlank(em);
                if (table.Get(fields, "gstin", "gst") is { } g) entity.Gstin = NullIfBlank(g);
                if (table.Get(fields, "address") is { } ad) entity.Address = NullIfBlank(ad);
                // IsActive changes only when ParseBool returns a value.
                if (CsvValues.ParseBool(table.Get(fields, "active", "isactive")) is { } act) entity.IsActive = act;

                var error = CsvValues.FirstValidationError(entity);
                if (error is not null)
                {
                    await RejectImportRowAsync(context, outcome, rowNumber, error, entity, serial, toOriginal: true);
                    continue;
                }
                if (isNew)
                    await AddImportedRowAsync(context, outcome, rowNumber, entity, serial);
                else
                {
                    // Stamped only on matched customers, just before the update is counted.
                    entity.UpdatedUtc = DateTime.UtcNow;
                    ImportRowUpdated(outcome, entity);
                }
            }

            // One save for the whole file, after all rows are processed.
            await SaveImportAsync(context);
            return outcome;
        }

        /// <summary>
        /// Returns null for null-free but blank text, else the trimmed value; "  Pune " becomes
        /// "Pune".
        /// </summary>
        private static string? NullIfBlank(string value) =>
            string.IsNullOrWhiteSpace(value) ? null : value.Trim();

        /// <summary>Flips Active from a grid cell.</summary>
        private async Task ToggleActiveAsync(Customer item, bool value)
        {
            // The grid item changes in memory before the save.
            item.IsActive = value;
            await using var context = await DbFactory.CreateDbContextAsync();
            // Attaching and marking only IsActive as modified makes the UPDATE write that single
            // column, so other values the grid item holds are not written back.
            context.Customers.Attach(item);
            context.Entry(item).Property(c => c.IsActive).IsModified = true;
            await context.SaveChangesAsync();
            ShowSuccess($"{item.SerialNumber} \"{item.Name}\" marked {(value ? "active" : "inactive")}.");
        }

        // --- Export -----------------------------------------------------------

        protected override IReadOnlyList<ExportColumn> ExportColumns { get; } =
        [
            Col("Serial No", e => e.SerialNumber),
            Col("Name", e => e.Name),
            Col("Location", e => e.Location),
            Col("Phone", e => e.Phone),
            Col("Email", e => e.Email),
            Col("GSTIN", e => e.Gstin),
            Col("Address", e => e.Address),
            Col("Active", e => e.IsActive),
            Col("Created", e => e.CreatedLocal),
            Col("Updated", e => e.UpdatedLocal)
        ];
    }
}
