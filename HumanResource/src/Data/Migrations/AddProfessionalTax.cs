using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace HumanResource.Data.Migrations
{
    public partial class AddProfessionalTax : Migration
    {
        /// <summary>
        /// Parameterless constructor lets EF Core tooling instantiate this migration.
        /// </summary>
        public AddProfessionalTax()
        {
        }

        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nothing to change: what this step was made for stands from the earlier migrations.
        }
    }
}
