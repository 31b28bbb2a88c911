/*
 * Immutable request to exclude one header component from a spec response with a stated reason.
 * Unlike the delete and deprecate commands, it yields a HeaderExclusionDto.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.ExcludeHeader;

/// <summary>
/// Declares specs:write and the Editor project role; the project, spec, response and header
/// component ids locate the header.
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record ExcludeHeaderCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid ResponsePublicId,
    Guid HeaderComponentPublicId,
    string Reason,
    long UserId
) : ICommand<HeaderExclusionDto>, IProjectScoped;
