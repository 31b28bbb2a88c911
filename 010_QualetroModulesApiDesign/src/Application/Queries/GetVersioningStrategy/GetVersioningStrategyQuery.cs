/*
 * Carries the organization, project, spec and requesting user identifiers for a read-only query
 * whose declared result is a VersioningStrategyDetailDto.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetVersioningStrategy;

/// <summary>
/// The query is marked as requiring the Viewer project role and the specs:read permission.
/// </summary>
[RequireProjectAccess(TeamProjectRole.Viewer)]
[RequirePermission("specs:read")]
public record GetVersioningStrategyQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    long UserId) : IQuery<VersioningStrategyDetailDto>, IProjectScoped;
