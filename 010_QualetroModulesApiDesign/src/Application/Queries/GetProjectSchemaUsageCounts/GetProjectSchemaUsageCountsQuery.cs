/*
 * Describes a read request for schema usage counts within one project, answered with a
 * SchemaUsageCountsDto.
 */
using MediatR;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetProjectSchemaUsageCounts;

/// <summary>
/// Callers need the specs:read permission and the Viewer project role; UserId travels with the
/// request.
/// </summary>
[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetProjectSchemaUsageCountsQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    long UserId
) : IQuery<SchemaUsageCountsDto>, IProjectScoped;
