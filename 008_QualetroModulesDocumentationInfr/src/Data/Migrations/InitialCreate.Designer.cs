using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Qualetro.Modules.Documentation.Infrastructure.Data;

#nullable disable

namespace Qualetro.Modules.Documentation.Infrastructure.Data.Migrations
{
    [DbContext(typeof(DocumentationDbContext))]
    [Migration("20260630202647_InitialCreate")]
    public partial class InitialCreate : Migration
    {
    }
}
