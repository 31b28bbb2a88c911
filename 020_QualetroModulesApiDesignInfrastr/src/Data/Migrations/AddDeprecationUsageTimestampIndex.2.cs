using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Migrations
{
    /// <inheritdoc />
    public partial class AddDeprecationUsageTimestampIndex : Migration
    {
    }
}
