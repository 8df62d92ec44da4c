using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Education.Data.Migrations
{
    partial class EducationDbContextModelSnapshot : ModelSnapshot
    {
    }
}
