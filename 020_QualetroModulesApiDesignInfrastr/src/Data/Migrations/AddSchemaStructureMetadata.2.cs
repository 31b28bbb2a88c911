namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Migrations;

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

[DbContext(typeof(ApiDesignDbContext))]
[Migration("20260730085654_AddSchemaStructureMetadata")]
public partial class AddSchemaStructureMetadata : Migration {
}
