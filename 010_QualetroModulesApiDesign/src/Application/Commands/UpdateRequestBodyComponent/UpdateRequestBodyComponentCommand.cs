/*
 * Carries one request body component's new values within a spec version, together with the
 * caller's expected row version; handling it yields a ConcurrencyResult.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.UpdateRequestBodyComponent;

/// <summary>
/// IsDeprecated defaults to false, so callers that omit it send the component as not deprecated.
/// </summary>
[RequireProjectAccess(TeamProjectRole.Editor)]
[RequirePermission("specs:write")]
public record UpdateRequestBodyComponentCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid VersionPublicId,
    Guid RequestBodyComponentPublicId,
    string Name,
    bool Required,
    string? Description,
    string ContentType,
    string? SchemaJson,
    Guid? SchemaPublicId,
    string? Example,
    long ModifierUserId,
    byte[] ExpectedRowVersion,
    bool IsDeprecated = false) : ICommand<ConcurrencyResult>, IProjectScoped;
