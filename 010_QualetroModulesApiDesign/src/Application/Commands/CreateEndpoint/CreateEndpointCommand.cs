/*
 * Immutable request to add an endpoint with a path and HTTP method to a spec version, typed
 * through ICommand to produce an EndpointDetailDto.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Application.Commands.CreateEndpoint;

/// <summary>
/// Needs the same specs:write permission and Editor project access as the deprecation-plan command;
/// BranchPublicId defaults to null when no branch is given.
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record CreateEndpointCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid VersionPublicId,
    string Path,
    HttpMethodType Method,
    string Summary,
    string Description,
    string OperationId,
    long CreatorUserId,
    Guid? BranchPublicId = null) : ICommand<EndpointDetailDto>, IProjectScoped;
