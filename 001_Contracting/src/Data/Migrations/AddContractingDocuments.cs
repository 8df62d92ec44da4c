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
    }
}
