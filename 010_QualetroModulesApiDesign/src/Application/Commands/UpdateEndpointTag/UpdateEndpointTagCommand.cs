using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.UpdateEndpointTag;

/// <summary>
/// Partially updates an endpoint tag's name, description, and/or icon.
/// Only non-null properties are applied; omitted properties keep their current values.
/// ProjectPublicId is required for authorization decoration.
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record UpdateEndpointTagCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid VersionPublicId,
    Guid TagPublicId,
    string? Name,
    string? Description,
    string? Icon,
    long ModifierUserId,
    byte[]? ExpectedRowVersion) : ICommand<EndpointTagDto>, IProjectScoped;
