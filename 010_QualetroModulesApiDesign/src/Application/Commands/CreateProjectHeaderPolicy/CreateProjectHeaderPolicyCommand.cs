using Qualetro.Modules.ApiDesign.Application.Commands.CreateHeaderPolicy;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.CreateProjectHeaderPolicy;

/// <summary>
/// Requires specs:write and Editor project access. The policy is project-wide, with no spec or
/// version ids, and groups the header components listed in HeaderComponentIds under the given
/// Scopes.
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record CreateProjectHeaderPolicyCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    string Name,
    string? Description,
    List<HeaderPolicyScopeInput> Scopes,
    List<Guid> HeaderComponentIds,
    long CreatorUserId) : ICommand<HeaderPolicyDetailDto>, IProjectScoped;
