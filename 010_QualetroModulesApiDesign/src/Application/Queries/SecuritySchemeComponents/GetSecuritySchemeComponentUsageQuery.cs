/*
 * Read-only query for the usage of one security scheme component in a spec, answered with a
 * ComponentUsageDto; VersionPublicId is last so callers may omit it as null.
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
public record GetSecuritySchemeComponentUsageQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid SecuritySchemeComponentPublicId,
    long UserId,
    Guid? VersionPublicId = null) : IQuery<ComponentUsageDto>, IProjectScoped;
