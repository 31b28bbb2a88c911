using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.CreateOrgHeaderPolicy;

/// <summary>
/// Creates a new org-level header policy bundling multiple header components.
/// </summary>
[RequirePermission("org:manage-governance")]
public record CreateOrgHeaderPolicyCommand(
    long OrganizationId,
    string Name,
    string? Description,
    List<CreateHeaderPolicy.HeaderPolicyScopeInput> Scopes,
    List<Guid> HeaderComponentIds,
    long CreatorUserId) : ICommand<HeaderPolicyDetailDto>;
