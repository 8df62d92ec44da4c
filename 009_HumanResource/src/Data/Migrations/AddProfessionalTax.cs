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
    }
}
