namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(ApiDesignDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260710101322_AddDeprecationApprovalWorkflow")]
    public partial class AddDeprecationApprovalWorkflow : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
