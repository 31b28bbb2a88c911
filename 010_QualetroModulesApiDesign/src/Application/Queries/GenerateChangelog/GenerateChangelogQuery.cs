using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GenerateChangelog;

/// <summary>
/// Generates a semantic change document between two versions of a specification.
///
/// Requires <c>specs:read</c> permission plus at minimum Viewer project membership
/// so team members who can view specs can also generate changelogs.
/// </summary>
[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GenerateChangelogQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid VersionId,
    long UserId)
    : IQuery<GenerateChangelogResultDto>, IProjectScoped;
