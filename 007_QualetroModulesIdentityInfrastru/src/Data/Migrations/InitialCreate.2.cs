using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Qualetro.Modules.Identity.Infrastructure.Data.Migrations;

/// <inheritdoc />
[DbContext(typeof(IdentityDbContext))]
[Migration("20260630202608_InitialCreate")]
public partial class InitialCreate : Migration
{
}
