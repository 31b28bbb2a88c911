using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.RestoreSchema;

/// <summary>
/// Restores a soft-deleted schema, clearing the deleted marker fields.
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record RestoreSchemaCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid VersionPublicId,
    Guid SchemaPublicId,
    long RestorerUserId) : ICommand, IProjectScoped;
