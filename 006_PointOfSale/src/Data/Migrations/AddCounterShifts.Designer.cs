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
