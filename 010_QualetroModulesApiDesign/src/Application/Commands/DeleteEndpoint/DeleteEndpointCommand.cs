/*
 * Requests deletion of one endpoint, located through organization, project, spec and version
 * identifiers, with no result DTO.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.DeleteEndpoint;

/// <summary>
/// Needs the specs:delete permission and Editor project access.
/// </summary>
[RequirePermission(new[] { "specs:delete" })]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record DeleteEndpointCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid VersionPublicId,
    Guid EndpointPublicId,
    long DeleterUserId)
    : ICommand, IProjectScoped;
