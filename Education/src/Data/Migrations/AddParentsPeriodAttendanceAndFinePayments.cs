using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Education.Data.Migrations
{
    [DbContext(typeof(EducationDbContext))]
    [Migration("20261114090921_AddParentsPeriodAttendanceAndFinePayments")]
    public partial class AddParentsPeriodAttendanceAndFinePayments : Migration
    {
    }
}
