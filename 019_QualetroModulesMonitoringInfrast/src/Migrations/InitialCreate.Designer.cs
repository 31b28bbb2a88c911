#nullable disable

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Qualetro.Modules.Monitoring.Infrastructure.Data;

#nullable enable

namespace Qualetro.Modules.Monitoring.Infrastructure.Migrations
{
    [DbContext(typeof(MonitoringDbContext))]
    [Migration("20260630202711_InitialCreate")]
    partial class InitialCreate
    {
    }
}
