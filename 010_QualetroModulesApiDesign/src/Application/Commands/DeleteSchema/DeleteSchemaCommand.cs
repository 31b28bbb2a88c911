/*
 * Command record identifying one schema within a spec version to delete, plus the deleting user's
 * id.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.DeleteSchema;

/// <summary>
/// Carries the same permission and Admin project role attributes as the other delete commands.
/// </summary>
[RequirePermission("specs:delete")]
[RequireProjectAccess(TeamProjectRole.Admin)]
public record DeleteSchemaCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid VersionPublicId,
    Guid SchemaPublicId,
    long DeleterUserId)
    : ICommand, IProjectScoped;
