/*
 * Adds three optional document columns to PurchaseBills, a content type, a file name and a path,
 * and Down removes the same three. Up and Down touch only this table and no keys or indexes, so
 * rows already in the table are left as they are.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Contracting.Data.Migrations
{
    public partial class AddContractingDocuments : Migration
    {
        /// <summary>
        /// EF Core creates migrations through a public parameterless constructor.
        /// </summary>
        public AddContractingDocuments()
        {
        }

        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // All three columns are nullable, so existing bills simply hold null and need no
            // backfill; the declared limits are 100 characters for the type and 260 for the name
            // and path.
            migrationBuilder.AddColumn<string>(
                name: "DocumentContentType",
                table: "PurchaseBills",
                type: "TEXT",
                maxLength: 100,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "DocumentFileName",
                table: "PurchaseBills",
                type: "TEXT",
                maxLength: 260,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "DocumentPath",
                table: "PurchaseBills",
                type: "TEXT",
                maxLength: 260,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down drops exactly the columns Up added, so any document details saved on bills are
            // lost when this migration is rolled back.
            migrationBuilder.DropColumn(
                name: "DocumentContentType",
                table: "PurchaseBills");

            migrationBuilder.DropColumn(
                name: "DocumentFileName",
                table: "PurchaseBills");

            migrationBuilder.DropColumn(
                name: "DocumentPath",
                table: "PurchaseBills");
        }
    }
}
