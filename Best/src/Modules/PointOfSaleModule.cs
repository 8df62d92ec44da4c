/*
 * Describes the Point Of Sale module to the host: its grouped pages with their role lists, one
 * administrator home section, and the services it adds. ConfigureServices always registers the
 * feature switch as on, a context factory under the "pos" key, a clock and a receivables source,
 * and adds the accounting and payroll services only when the constructor's two flags allow.
 * ConnectionString either uses a named connection or derives a separate catalog from the default
 * one. A host without this database calls AddPointOfSaleDisabled instead, which registers the
 * switch as off and a disabled factory under the same factory interface.
 */
using Best.Core.Modules;
using Best.PointOfSaleAccounting;
using Best.PointOfSaleStaff;
using Best.Receivables;
using HumanResource.Services;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using PointOfSale;
using PointOfSale.Data;

namespace Best.Modules;

/// <summary>
/// Registers Point Of Sale: its pages, its home section and its services.
/// </summary>
public sealed class PointOfSaleModule : IAppModule
{
   /// <summary>
   /// Set once in the constructor and read only in ConfigureServices, where they decide which
   /// optional services are registered.
   /// </summary>
   private readonly bool accounting;
   private readonly bool humanResource;

   // The counter, for whoever is actually behind one.
   private const string Sellers = "SuperAdmin,Admin,SalesRepresentative,Cashier";

   public string Key => "PointOfSale";
   public string Caption => "Point Of Sale";
   public string Description => "Sale bills, orders and stock.";
   public string Route => "/point-of-sale";
   public string Icon => "sale";

   public int SortOrder => 4;

   /// <param name="accounting">Whether Accounting is in this app. When it is,
   /// bills can be posted through it.</param>
   /// <param name="humanResource">Whether Human Resource is in this app. When it is,
   /// a salesperson's incentive goes to payroll.</param>
   public PointOfSaleModule(bool accounting = false, bool humanResource = false)
   {
      this.accounting = accounting;
      this.humanResource = humanResource;
   }

   /// <summary>
   /// Built once per instance by the initializer, in the order shown: each ModulePage.Group entry
   /// is followed by the pages listed under it. Role lists are comma-separated strings. Counter
   /// pages share Sellers, while most money, stock and setup pages stay with SuperAdmin and Admin.
   /// Stock Status spells out the same four roles as Sellers instead of using the constant, so
   /// editing Sellers leaves that page unchanged.
   /// </summary>
   public IReadOnlyList<ModulePage> Pages { get; } =
   [
      ModulePage.Group("Selling"),
      new(
         "Sale Bills",
         "Counter sale: items, GST, payment - stock goes out.",
         "/point-of-sale/sale-bills",
         "invoice",
         Sellers,
         search: "pos bill counter sale invoice cash billing"),
      new(
         "Counter Shifts",
         "Open the counter, count the cash, hand it over.",
         "/point-of-sale/counter-shifts",
         "money_out",
         Sellers,
         search: "shift counter cash handover hand over drawer cashier close day denomination till"),
      new(
         "Sales Orders",
         "Dealer orders: reserve, pick, then invoice.",
         "/point-of-sale/sales-orders",
         "quote",
         Sellers,
         search: "order picking list dealer invoice reserve"),
      new(
         "Sales Returns",
         "Goods brought back - stock comes in again.",
         "/point-of-sale/sales-returns",
         "money_out",
         Sellers,
         search: "return refund credit note"),

      ModulePage.Group("Money"),
      new(
         "Collections",
         "Money received later on credit bills.",
         "/point-of-sale/collections",
         "sale",
         Sellers,
         search: "collection receipt credit customer payment received outstanding"),
      new(
         "Supplier Payments",
         "Money paid to suppliers for stock.",
         "/point-of-sale/supplier-payments",
         "money_out",
         "SuperAdmin,Admin",
         search: "supplier payment paid outstanding payable"),
      new(
         "Outstanding",
         "What customers owe and suppliers are owed.",
         "/point-of-sale/outstanding",
         "kpi_scorecard",
         "SuperAdmin,Admin",
         search: "outstanding receivable payable due balance credit"),
      new(
         "Statements",
         "A customer's or supplier's account, date by date.",
         "/point-of-sale/statements",
         "report",
         "SuperAdmin,Admin",
         search: "statement account ledger customer supplier opening closing balance"),

      ModulePage.Group("Stock in and out"),
      new(
         "Stock Inward",
         "Goods received from a supplier, at cost.",
         "/point-of-sale/stock-inward",
         "order_item",
         "SuperAdmin,Admin",
         search: "purchase goods receipt grn inward supplier"),
      new(
         "Supplier Returns",
         "Goods sent back - stock out, less owed.",
         "/point-of-sale/supplier-returns",
         "money_out",
         "SuperAdmin,Admin",
         search: "supplier return purchase return debit note goods sent back expired"),
      new(
         "Stock Adjustments",
         "Opening stock, damage and count corrections.",
         "/point-of-sale/stock-adjustments",
         "audit_changehistory",
         "SuperAdmin,Admin",
         search: "opening stock damage count correction"),
      new(
         "Stock Transfers",
         "Move stock between shop, godown, branch.",
         "/point-of-sale/stock-transfers",
         "transfer",
         "SuperAdmin,Admin",
         search: "transfer godown branch move"),

      ModulePage.Group("Reports"),
      new(
         "Stock Status",
         "On hand, reserved and available, by location.",
         "/point-of-sale/stock-status",
         "kpi_scorecard",
         "SuperAdmin,Admin,SalesRepresentative,Cashier",
         search: "stock on hand available reserved value"),
      new(
         "Stock Movement",
         "Fast sellers, re-order, non-moving, clearance.",
         "/point-of-sale/stock-movement",
         "report",
         "SuperAdmin,Admin",
         search: "fast moving frequent reorder non moving rack holding clearance discount slow"),
      new(
         "Stock Ledger",
         "Every in and out of a product, by date.",
         "/point-of-sale/stock-ledger",
         "list",
         "SuperAdmin,Admin",
         search: "stock ledger movement history"),
      new(
         "Sales by Staff",
         "Each sales person's sales and incentive.",
         "/point-of-sale/sales-by-staff",
         "employee",
         "SuperAdmin,Admin",
         search: "sales person staff incentive commission salesman"),

      ModulePage.Group("Products"),
      new(
         "Products",
         "Code, brand, unit, HSN, GST %, prices, bin.",
         "/point-of-sale/products",
         "category",
         "SuperAdmin,Admin",
         search: "item product sku barcode price hsn"),
      new(
         "Brands",
         "The brands of the products sold.",
         "/point-of-sale/brands",
         "list",
         "SuperAdmin,Admin"),
      new(
         "Categories",
         "Product categories for the stock reports.",
         "/point-of-sale/categories",
         "folder",
         "SuperAdmin,Admin"),

      ModulePage.Group("Setup"),
      new(
         "Branches",
         "Each branch's GSTIN, state, address and bill numbers.",
         "/point-of-sale/branches",
         "organization",
         "SuperAdmin,Admin",
         search: "branch gstin state outlet store bill series"),
      new(
         "Locations",
         "Where stock is kept: shop, godown, branch.",
         "/point-of-sale/locations",
         "organization",
         "SuperAdmin,Admin",
         search: "warehouse godown store branch location"),
      new(
         "Counters",
         "The billing counters of each location.",
         "/point-of-sale/counters",
         "organization",
         "SuperAdmin,Admin",
         search: "counter till desk billing cash drawer"),
      new(
         "POS Customers",
         "Dealers and regular buyers, with GSTIN.",
         "/point-of-sale/customers",
         "customer",
         Sellers,
         search: "dealer buyer customer"),
      new(
         "POS Suppliers",
         "Whom the stock is bought from.",
         "/point-of-sale/suppliers",
         "vendor",
         "SuperAdmin,Admin",
         search: "supplier vendor"),
      new(
         "POS Settings",
         "Posting to Accounting and the sales incentive.",
         "/point-of-sale/settings",
         "calculator",
         "SuperAdmin,Admin",
         search: "pos settings accounts ledger posting incentive gst"),
   ];

   /// <summary>
   /// The point-of-sale snapshot on the home page, for administrators.
   /// </summary>
   public IReadOnlyList<HomeSection> HomeSections { get; } =
   [
      new(
         "snapshot",
         typeof(Best.Components.Pages.Dashboard.PosSnapshotSection),
         "SuperAdmin,Admin",
         Order: 40),
   ];

   /// <summary>
   /// Registers the feature switch, the database, the clock and the receivables;
   /// the accounting and payroll links only where those modules are.
   /// </summary>
   public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
   {
      // The switch is on here. AddPointOfSaleDisabled registers the same type as off, so a host
      // calls one or the other. If both ran, two singletons of the type would be registered.
      services.AddSingleton(new PointOfSaleFeature(true));
      // The factory takes its connection from ConnectionString below and the key "pos", and the
      // lambda builds each context from the options it is given.
      BestDatabase.AddModuleDbContextFactory<PointOfSaleDbContext>(
         services, configuration, ConnectionString(configuration), "pos",
         o => new PointOfSaleDbContext(o), null);
      // TryAdd keeps any TimeProvider registered earlier by the host or another module, such as a
      // fixed clock in tests, and falls back to TimeProvider.System only when none exists.
      services.TryAddTimeProvider();
      // Registered whatever the flags are, and scoped, so each scope gets its own instance.
      services.AddScoped<IReceivableSource, PointOfSaleReceivables>();

      // Without the accounting flag, PosAccountingService is not in the container, and anything
      // that asks for it by type fails to resolve.
      if (accounting)
         services.AddScoped<PosAccountingService>();

      // A salesperson's incentive goes to payroll only where Human Resource is.
      if (humanResource)
      {
         // Both registrations are scoped and exist only when humanResource is true, so the
         // directory and the payroll link appear or vanish together.
         services.AddScoped<PosStaffDirectory>();
         services.AddScoped<IPayrollExtraSource, PosPayrollLink>();
      }
   }

   /// <summary>
   /// There are two outcomes. In single-database mode, or when PointOfSaleConnection has a
   /// non-empty value, BestDatabase.Connection resolves the name PointOfSaleConnection. Otherwise
   /// "_PointOfSale" is appended to the catalog of DefaultConnection. For example, Initial
   /// Catalog=Shop becomes Initial Catalog=Shop_PointOfSale, with every other setting unchanged.
   /// </summary>
   public static string ConnectionString(IConfiguration configuration)
   {
      // The pattern { Length: > 0 } fails for both a missing and an empty connection string.
      // Outside single mode, an empty entry therefore falls through to the derived catalog.
      if (BestDatabase.IsSingle(configuration) ||
          configuration.GetConnectionString("PointOfSaleConnection") is { Length: > 0 })
      {
         return BestDatabase.Connection(configuration, "PointOfSaleConnection", null);
      }

      // The builder parses the default connection string so that only Initial Catalog is altered,
      // and server, credentials and options carry over as they were.
      var builder = new SqlConnectionStringBuilder(
         BestDatabase.Connection(configuration, "DefaultConnection"));
      // If the default connection names no catalog, InitialCatalog starts empty and the result is
      // a catalog named just "_PointOfSale".
      builder.InitialCatalog += "_PointOfSale";
      return builder.ConnectionString;
   }

   /// <summary>
   /// The module owns this one context type.
   /// </summary>
   public IReadOnlyList<Type> DbContextTypes => [typeof(PointOfSaleDbContext)];
}

/// <summary>
/// Service registrations for Point Of Sale that hosts share.
/// </summary>
public static partial class PointOfSaleServices
{
   /// <summary>Idempotent: adds the system clock unless one is registered.</summary>
   public static void TryAddTimeProvider(this IServiceCollection services) =>
      services.TryAddSingleton(TimeProvider.System);

   /// <summary>
   /// What a host without the Point Of Sale database registers instead.
   /// </summary>
   public static IServiceCollection AddPointOfSaleDisabled(this IServiceCollection services)
   {
      // The switch is off, and a disabled factory stands in for the real one, so services that
      // take IDbContextFactory<PointOfSaleDbContext> can still be constructed.
      services.AddSingleton(new PointOfSaleFeature(false));
      services.AddSingleton<IDbContextFactory<PointOfSaleDbContext>,
                            DisabledPointOfSaleDbContextFactory>();
      return services;
   }
}
