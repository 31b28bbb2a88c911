/*
 * Authenticated query for one documentation version, addressed by project, spec and version public
 * IDs.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetDocumentation;

/// <summary>
/// Unlike the settings query, this asks for organization membership instead of a named permission.
/// </summary>
[RequireOrgMembership]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetDocumentationQuery(
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid VersionPublicId
) : IQuery<DocumentationDto>, IProjectScoped;
