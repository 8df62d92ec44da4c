using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace HumanResource.Data.Migrations
{
    public partial class AddPayrollExternalSource
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nothing to change: what this step was made for stands from the earlier migrations.
        }
    }
}
