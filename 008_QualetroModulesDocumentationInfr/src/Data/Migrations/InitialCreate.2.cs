using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Qualetro.Modules.Documentation.Infrastructure.Data;

namespace Qualetro.Modules.Documentation.Infrastructure.Data.Migrations
{
    [DbContext(typeof(DocumentationDbContext))]
    [Migration("20260630202647_InitialCreate")]
    public partial class InitialCreate : Migration
    {
    }
}
