/*
 * Requests a project's security trend over a window of days, 30 by default, returned as a list of
 * per-date points.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Security.Application.Queries.GetSecurityTrend;

[RequirePermission("security:read")]
[RequireProjectAccess]
public record GetSecurityTrendQuery(long OrganizationId, Guid ProjectPublicId, int Days = 30) : IQuery<SecurityTrendResponse>, IProjectScoped;

public record SecurityTrendResponse(IReadOnlyList<SecurityTrendPoint> Points);

/// <summary>
/// Holds one date's finding counts by severity and a nullable Score, with HasScan marking whether
/// that date had a scan.
/// </summary>
public record SecurityTrendPoint(
    DateOnly Date,
    int? Score,
    int CriticalCount,
    int HighCount,
    int MediumCount,
    int LowCount,
    int InfoCount,
    bool HasScan);
