#pragma warning disable CS0219, CS0612, CS0618, CS1591, SYSLIB0011

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using PointOfSale.Data;

#nullable disable

namespace PointOfSale.Data.Migrations
{
	partial class AddCounterShifts
	{
		/// <inheritdoc />
		protected override void Up(MigrationBuilder migrationBuilder)
		{
			migrationBuilder.AddColumn<int>(
				name: "CounterShiftId",
				table: "SalesReturns",
				type: "INTEGER",
				nullable: true);

			migrationBuilder.AddColumn<int>(
				name: "CounterShiftId",
				table: "SaleBills",
				type: "INTEGER",
				nullable: true);

			migrationBuilder.AddColumn<int>(
				name: "CounterShiftId",
				table: "Collections",
				type: "INTEGER",
				nullable: true);

			migrationBuilder.CreateTable(
				name: "Counters",
				columns: table => new
				{
					Id = table.Column<int>(type: "INTEGER", nullable: false)
						.Annotation("Sqlite:Autoincrement", true),
					Code = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false),
					Name = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
					LocationId = table.Column<int>(type: "INTEGER", nullable: false),
					IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
					SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
					CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
					UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
					CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
					UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
				},
				constraints: table =>
				{
					table.PrimaryKey("PK_Counters", x => x.Id);
					table.ForeignKey(
						name: "FK_Counters_StockLocations_LocationId",
						column: x => x.LocationId,
						principalTable: "StockLocations",
						principalColumn: "Id",
						onDelete: ReferentialAction.Cascade);
				});

			migrationBuilder.CreateTable(
				name: "CounterShifts",
				columns: table => new
				{
					Id = table.Column<int>(type: "INTEGER", nullable: false)
						.Annotation("Sqlite:Autoincrement", true),
					CounterId = table.Column<int>(type: "INTEGER", nullable: false),
					Cashier = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
					Status = table.Column<int>(type: "INTEGER", nullable: false),
					OpenedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
					OpeningCash = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
					ReceivedFromShiftId = table.Column<int>(type: "INTEGER", nullable: true),
					ClosedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
					BillCount = table.Column<int>(type: "INTEGER", nullable: false),
					SalesTotal = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
					CashSales = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
					CardSales = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
					UpiSales = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
					OtherSales = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
					CreditSales = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
					SalarySales = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
					CashCollections = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
					CashRefunds = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
					ExpectedCash = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
					CountedCash = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
					Difference = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: false),
					CashCount = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
					HandoverRole = table.Column<int>(type: "INTEGER", nullable: false),
					HandedTo = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
					AcceptedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
					AcceptedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
					Notes = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
					SerialNumber = table.Column<string>(type: "TEXT", maxLength: 30, nullable: false),
					CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
					UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
					CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
					UpdatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true)
				},
				constraints: table =>
				{
					table.PrimaryKey("PK_CounterShifts", x => x.Id);
					table.ForeignKey(
						name: "FK_CounterShifts_Counters_CounterId",
						column: x => x.CounterId,
						principalTable: "Counters",
						principalColumn: "Id",
						onDelete: ReferentialAction.Cascade);
				});

			migrationBuilder.InsertData(
				table: "NumberSequences",
				columns: new[] { "Key", "NextValue" },
				values: new object[,]
				{
					{ "CounterShift", 1 },
					{ "PosCounter", 1 }
				});

			migrationBuilder.CreateIndex(
				name: "IX_SalesReturns_CounterShiftId",
				table: "SalesReturns",
				column: "CounterShiftId");

			migrationBuilder.CreateIndex(
				name: "IX_SaleBills_CounterShiftId",
				table: "SaleBills",
				column: "CounterShiftId");

			migrationBuilder.CreateIndex(
				name: "IX_Collections_CounterShiftId",
				table: "Collections",
				column: "CounterShiftId");

			migrationBuilder.CreateIndex(
				name: "IX_Counters_LocationId",
				table: "Counters",
				column: "LocationId");

			migrationBuilder.CreateIndex(
				name: "IX_Counters_SerialNumber",
				table: "Counters",
				column: "SerialNumber",
				unique: true);

			migrationBuilder.CreateIndex(
				name: "IX_CounterShifts_CounterId",
				table: "CounterShifts",
				column: "CounterId");

			migrationBuilder.CreateIndex(
				name: "IX_CounterShifts_SerialNumber",
				table: "CounterShifts",
				column: "SerialNumber",
				unique: true);

			migrationBuilder.AddForeignKey(
				name: "FK_Collections_CounterShifts_CounterShiftId",
				table: "Collections",
				column: "CounterShiftId",
				principalTable: "CounterShifts",
				principalColumn: "Id");

			migrationBuilder.AddForeignKey(
				name: "FK_SaleBills_CounterShifts_CounterShiftId",
				table: "SaleBills",
				column: "CounterShiftId",
				principalTable: "CounterShifts",
				principalColumn: "Id");

			migrationBuilder.AddForeignKey(
				name: "FK_SalesReturns_CounterShifts_CounterShiftId",
				table: "SalesReturns",
				column: "CounterShiftId",
				principalTable: "CounterShifts",
				principalColumn: "Id");
		}

		/// <inheritdoc />
		protected override void Down(MigrationBuilder migrationBuilder)
		{
			migrationBuilder.DropForeignKey(
				name: "FK_Collections_CounterShifts_CounterShiftId",
				table: "Collections");

			migrationBuilder.DropForeignKey(
				name: "FK_SaleBills_CounterShifts_CounterShiftId",
				table: "SaleBills");

			migrationBuilder.DropForeignKey(
				name: "FK_SalesReturns_CounterShifts_CounterShiftId",
				table: "SalesReturns");

			migrationBuilder.DropTable(
				name: "CounterShifts");

			migrationBuilder.DropTable(
				name: "Counters");

			migrationBuilder.DropIndex(
				name: "IX_SalesReturns_CounterShiftId",
				table: "SalesReturns");

			migrationBuilder.DropIndex(
				name: "IX_SaleBills_CounterShiftId",
				table: "SaleBills");

			migrationBuilder.DropIndex(
				name: "IX_Collections_CounterShiftId",
				table: "Collections");

			migrationBuilder.DeleteData(
				table: "NumberSequences",
				keyColumn: "Key",
				keyValue: "CounterShift");

			migrationBuilder.DeleteData(
				table: "NumberSequences",
				keyColumn: "Key",
				keyValue: "PosCounter");

			migrationBuilder.DropColumn(
				name: "CounterShiftId",
				table: "SalesReturns");

			migrationBuilder.DropColumn(
				name: "CounterShiftId",
				table: "SaleBills");

			migrationBuilder.DropColumn(
				name: "CounterShiftId",
				table: "Collections");
		}
	}
}
