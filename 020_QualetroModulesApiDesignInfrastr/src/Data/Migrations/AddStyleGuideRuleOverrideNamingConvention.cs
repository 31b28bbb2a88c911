using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Migrations
{
    [DbContext(typeof(ApiDesignDbContext))]
    [Migration("20260729122615_AddStyleGuideRuleOverrideNamingConvention")]
    public partial class AddStyleGuideRuleOverrideNamingConvention : Migration
    {
    }
}
