/*
 * Carries the new name, JSON schema and description for one shared schema, with the row version
 * the caller last read.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.UpdateSharedSchema;

/// <summary>
/// Same access rule as shared responses: specs:write plus Editor role.
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record UpdateSharedSchemaCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SharedSchemaPublicId,
    string Name,
    string JsonSchema,
    string? Description,
    long ModifierUserId,
    byte[] ExpectedRowVersion) : ICommand<ConcurrencyResult>, IProjectScoped;
