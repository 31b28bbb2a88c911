/*
 * Requests deletion of a spec in a project through the non-generic ICommand, so no DTO comes back.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.DeleteApiSpec;

/// <summary>
/// Needs the specs:delete permission and Editor project access.
/// </summary>
[RequirePermission(new[] { "specs:delete" })]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record DeleteApiSpecCommand(
    Guid ProjectPublicId,
    Guid SpecPublicId,
    long DeleterUserId)
    : ICommand, IProjectScoped;
