namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Migrations
{
    /// <inheritdoc />
    public partial class AddDeprecationApprovalWorkflow : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
