using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.UpdateOrgSharedSchema;

/// <summary>
/// Command to update an existing organization shared schema.
/// </summary>
[RequirePermission("org:manage-governance")]
public record UpdateOrgSharedSchemaCommand(
    long OrganizationId,
    Guid SharedSchemaPublicId,
    string Name,
    string JsonSchema,
    string? Description,
    long ModifierUserId,
    byte[] ExpectedRowVersion) : ICommand<ConcurrencyResult>;
