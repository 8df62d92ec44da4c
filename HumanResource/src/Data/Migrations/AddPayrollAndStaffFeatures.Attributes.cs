#nullable disable

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace HumanResource.Data.Migrations
{
    [DbContext(typeof(HumanResourceDbContext))]
    [Migration("20261113201601_AddPayrollAndStaffFeatures")]
    public partial class AddPayrollAndStaffFeatures : Migration { }
}
