using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Qualetro.Modules.Identity.Infrastructure.Data;

#nullable disable

namespace Qualetro.Modules.Identity.Infrastructure.Data.Migrations
{
    [DbContext(typeof(IdentityDbContext))]
    [Migration("20260630202608_InitialCreate")]
    partial class InitialCreate
    {
    }
}
