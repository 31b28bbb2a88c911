/*
 * Immutable command record holding the chain of identifiers that pins down one response component
 * to delete.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.DeleteResponseComponent;

/// <summary>
/// Declares the specs:delete permission and the Admin project role as its access requirements.
/// </summary>
[RequirePermission("specs:delete")]
[RequireProjectAccess(TeamProjectRole.Admin)]
public record DeleteResponseComponentCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid VersionPublicId,
    Guid ResponseComponentPublicId,
    long DeleterUserId)
    : ICommand, IProjectScoped;
