/*
 * Immutable command carrying new field values for one security scheme component in a spec version;
 * its declared result is the component's detail DTO. ExpectedRowVersion carries the row version
 * the caller expects.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.SecuritySchemeComponents;

/// <summary>
/// Name and Type are required, while the type-specific fields are nullable, so one record covers
/// the OpenAPI bearer, API key, OpenID Connect and OAuth flow schemes, with flows passed as JSON
/// text.
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record UpdateSecuritySchemeComponentCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid SecuritySchemeComponentPublicId,
    Guid VersionPublicId,
    string Name,
    string Type,
    string? Description,
    string? Scheme,
    string? BearerFormat,
    string? ApiKeyName,
    string? ApiKeyLocation,
    string? OpenIdConnectUrl,
    string? FlowsJson,
    long ModifierUserId,
    byte[] ExpectedRowVersion) : ICommand<SecuritySchemeComponentDetailDto>, IProjectScoped;
