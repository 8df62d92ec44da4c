using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Contracting.Data;

#nullable disable

namespace Contracting.Data.Migrations
{
    [DbContext(typeof(ContractingDbContext))]
    [Migration("20260916085630_InitialCreate")]
    public partial class InitialCreate : Migration
    {
    }
}
