using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GenerateStructuredChangelog;

/// <summary>
/// Generates a <see cref="StructuredChangelogResultDto"/> for a version of a specification.
/// <para>
/// Requires <c>specs:read</c> permission. The project access check requires at least
/// Viewer membership.
/// </para>
/// </summary>
[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GenerateStructuredChangelogQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid VersionId,
    long UserId)
    : IQuery<StructuredChangelogResultDto>, IProjectScoped;
