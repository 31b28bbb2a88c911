using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;

namespace Qualetro.Modules.ApiDesign.Application.Commands.CreateResponseComponent;

/// <summary>
/// Needs specs:write and project Editor role. SchemaJson and SchemaPublicId are both optional and
/// both may be set. IsDeprecated defaults to false, so callers that omit it create a non-deprecated
/// component.
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record CreateResponseComponentCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid VersionPublicId,
    string Name,
    string? Description,
    string? ContentType,
    string? SchemaJson,
    Guid? SchemaPublicId,
    string? Headers,
    string? Example,
    long CreatorUserId,
    bool IsDeprecated = false) : ICommand<ResponseComponentDetailDto>, IProjectScoped;
