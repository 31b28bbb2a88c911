/*
 * Command record identifying one header of an endpoint response to delete, reached through
 * project, spec and endpoint.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.DeleteResponseHeader;

/// <summary>
/// Its fields hold no organization identifier, only project-level and deeper ids.
/// </summary>
[RequirePermission("specs:delete")]
[RequireProjectAccess(TeamProjectRole.Admin)]
public record DeleteResponseHeaderCommand(
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid EndpointPublicId,
    Guid ResponsePublicId,
    Guid ResponseHeaderPublicId,
    long DeleterUserId)
    : ICommand, IProjectScoped;
