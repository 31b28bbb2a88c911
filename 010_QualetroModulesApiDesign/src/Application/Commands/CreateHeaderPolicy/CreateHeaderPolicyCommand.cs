using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.CreateHeaderPolicy;

/// <summary>
/// Input record for a single scope assignment in a header policy command.
/// </summary>
public record HeaderPolicyScopeInput(
    string ScopeType,
    string? StatusCodeRange,
    int? ExactStatusCode);

/// <param name="HeaderComponentIds">public_ids of header components to attach.</param>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record CreateHeaderPolicyCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    string Name,
    string? Description,
    List<HeaderPolicyScopeInput> Scopes,
    List<Guid> HeaderComponentIds,
    long CreatorUserId) : ICommand<HeaderPolicyDetailDto>, IProjectScoped;
