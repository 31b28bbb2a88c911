/*
 * Requests an organization's dashboard statistics as a DashboardStatsDto, with Period as a plain
 * string that defaults to "30d".
 */
using Qualetro.Modules.Dashboard.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
namespace Qualetro.Modules.Dashboard.Application.Queries.GetDashboardStats;

[RequireOrgMembership]
public record GetDashboardStatsQuery(
    long   OrganizationId,
    string Period = "30d"
) : IQuery<DashboardStatsDto>;
