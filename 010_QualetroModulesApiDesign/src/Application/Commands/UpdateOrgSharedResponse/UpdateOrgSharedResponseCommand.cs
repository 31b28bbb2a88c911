using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.UpdateOrgSharedResponse;

/// <summary>
/// Command to update an existing organization shared response.
/// </summary>
[RequirePermission("org:manage-governance")]
public record UpdateOrgSharedResponseCommand(
    long OrganizationId,
    Guid SharedResponsePublicId,
    string Name,
    string? Description,
    string? ContentType,
    string? SchemaJson,
    string? Headers,
    string? Example,
    long ModifierUserId,
    byte[] ExpectedRowVersion) : ICommand<ConcurrencyResult>;
