using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;

namespace Qualetro.Modules.ApiDesign.Application.Commands.ExcludeHeaderAtProject;

/// <summary>
/// Command to exclude a header at the project scope.
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record ExcludeHeaderAtProjectCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid HeaderComponentPublicId,
    string Reason,
    long UserId
) : ICommand<HeaderExclusionDto>, IProjectScoped;
