/*
 * Read-only query asking how often security scheme components in one spec are used, answered with
 * a ComponentUsageCountsDto; VersionPublicId is nullable and must still be passed.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.SecuritySchemeComponents;

/// <summary>
/// Declares the "specs:read" permission and Viewer project role as this query's access needs.
/// </summary>
[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetSecuritySchemeComponentUsageCountsQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid? VersionPublicId,
    long UserId) : IQuery<ComponentUsageCountsDto>, IProjectScoped;
