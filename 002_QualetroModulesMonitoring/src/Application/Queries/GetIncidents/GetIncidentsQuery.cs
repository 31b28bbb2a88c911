using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Monitoring.Application.Queries.GetIncidents;

/// <summary>
/// Paginated incident list. Optionally filtered by Monitor,
/// Environment, OpenApiSpec, status, and a time range.
/// MonitorPublicId is OPTIONAL — when omitted, returns incidents
/// from ALL monitors in the org (paginated).
/// </summary>
[RequirePermission("monitoring:read")]
public record GetIncidentsQuery(
    long OrganizationId,
    Guid? MonitorPublicId = null,
    string? Status = null,
    DateTime? From = null,
    DateTime? To = null,
    int Skip = 0,
    int Take = 50,
    Guid? EnvironmentPublicId = null,
    Guid? ApiSpecPublicId = null)
    : IQuery<IncidentListDto>;
