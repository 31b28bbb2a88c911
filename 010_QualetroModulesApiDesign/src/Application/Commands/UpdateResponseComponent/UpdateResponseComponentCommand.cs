/*
 * Record carrying the replacement values for one response component inside a spec version. It
 * returns a ConcurrencyResult and carries the row version the caller expects, and it is gated by
 * specs:write permission and Editor project access.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.UpdateResponseComponent;

/// <summary>
/// IsDeprecated is a plain bool defaulting to false, so a caller that omits it always sends false.
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record UpdateResponseComponentCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid VersionPublicId,
    Guid ResponseComponentPublicId,
    string Name,
    string? Description,
    string ContentType,
    string? SchemaJson,
    Guid? SchemaPublicId,
    string? Headers,
    string? Example,
    long ModifierUserId,
    byte[] ExpectedRowVersion,
    bool IsDeprecated = false) : ICommand<ConcurrencyResult>, IProjectScoped;
