using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Qualetro.Modules.MockServer.Infrastructure.Data.Migrations
{
    public partial class InitialCreate : Migration
    {
    }
}
