using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;

namespace Qualetro.Modules.ApiDesign.Application.Commands.GenerateTagsFromPaths;

/// <summary>
/// Command to generate endpoint tags from path segments.
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record GenerateTagsFromPathsCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid VersionPublicId,
    long CreatorUserId) : ICommand<EndpointTagListDto>, IProjectScoped
{
}
