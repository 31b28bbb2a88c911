using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.CreateRequestBodyComponent;

/// <summary>
/// Caller needs the specs:write permission and Editor access on the project named by
/// ProjectPublicId. The body schema can come as inline SchemaJson or as a SchemaPublicId reference,
/// and the component starts non-deprecated unless IsDeprecated is given.
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record CreateRequestBodyComponentCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid VersionPublicId,
    string Name,
    bool Required,
    string? Description,
    string ContentType,
    string? SchemaJson,
    Guid? SchemaPublicId,
    string? Example,
    long CreatorUserId,
    bool IsDeprecated = false) : ICommand<RequestBodyComponentDetailDto>, IProjectScoped;
