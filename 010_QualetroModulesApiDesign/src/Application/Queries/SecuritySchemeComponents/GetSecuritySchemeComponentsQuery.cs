/*
 * Read-only query listing a spec's security scheme components as a SecuritySchemeComponentListDto;
 * VersionPublicId is nullable but has no default.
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
public record GetSecuritySchemeComponentsQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid? VersionPublicId,
    long UserId) : IQuery<SecuritySchemeComponentListDto>, IProjectScoped;
