namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Migrations;

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

public partial class AddSchemaStructureMetadata : Migration {
}
