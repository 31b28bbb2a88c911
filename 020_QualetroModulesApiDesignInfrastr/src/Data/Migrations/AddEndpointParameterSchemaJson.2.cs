using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Migrations;

/// <inheritdoc />
public partial class AddEndpointParameterSchemaJson : Migration
{
}
