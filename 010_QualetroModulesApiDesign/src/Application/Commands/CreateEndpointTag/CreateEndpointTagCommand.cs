/*
 * Carries the input for creating an endpoint tag in one spec version, producing an EndpointTagDto;
 * its attributes declare Editor project access and the specs:write permission.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.CreateEndpointTag;

[RequireProjectAccess(TeamProjectRole.Editor)]
[RequirePermission("specs:write")]
public record CreateEndpointTagCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid VersionPublicId,
    string Name,
    string? Description,
    string Icon,
    long CreatorUserId) : ICommand<EndpointTagDto>, IProjectScoped;
