using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Accounting.Data;

#nullable disable

namespace Accounting.Data.Migrations {
    [DbContext(typeof(AccountingDbContext))]
    [Migration("20261002075014_InitialCreate")]
    public partial class InitialCreate : Migration {
    }
}
