using MediatR;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.Monitoring.Contracts.Dtos;

namespace Qualetro.Modules.Monitoring.Application.Queries.GetSchemaDriftReport;

/// <summary>Schema-drift report for a monitor, optionally limited to a time range.</summary>
[RequirePermission("monitoring:read"), RequireProjectAccessVia(ProjectScopedResource.Monitor, idProperty: "MonitorPublicId")]
public record GetSchemaDriftReportQuery(long OrganizationId, Guid MonitorPublicId, DateTime? From, DateTime? To, int Take = 50)
    : IQuery<SchemaDriftReportDto>;
