using Education.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;


#nullable disable

namespace Education.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(EducationDbContext))]
    [Migration("20261115121343_AddHostels")]
    public partial class AddHostels : Migration
    {
    }
}
