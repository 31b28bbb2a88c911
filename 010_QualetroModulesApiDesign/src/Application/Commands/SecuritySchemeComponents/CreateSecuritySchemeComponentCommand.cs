using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.SecuritySchemeComponents;

/// <summary>
/// Authors a new securityScheme spec component (OpenAPI components.securitySchemes)
/// in a spec version of a project: name and type plus the common descriptive and
/// scheme-specific fields.
/// </summary>
[RequireProjectAccess(TeamProjectRole.Editor)]
[RequirePermission("specs:write")]
public record CreateSecuritySchemeComponentCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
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
    long CreatorUserId) : ICommand<SecuritySchemeComponentDetailDto>, IProjectScoped;
