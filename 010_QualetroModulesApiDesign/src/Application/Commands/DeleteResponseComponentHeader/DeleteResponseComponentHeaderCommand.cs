/*
 * Command record identifying one header of a response component to delete, plus the deleting
 * user's id.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.DeleteResponseComponentHeader;

/// <summary>
/// Unlike the component delete command, this chain has no version identifier.
/// </summary>
[RequirePermission("specs:delete")]
[RequireProjectAccess(TeamProjectRole.Admin)]
public record DeleteResponseComponentHeaderCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid ResponseComponentPublicId,
    Guid ResponseHeaderPublicId,
    long DeleterUserId)
    : ICommand, IProjectScoped;
