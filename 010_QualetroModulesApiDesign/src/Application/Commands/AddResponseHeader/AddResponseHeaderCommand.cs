/*
 * Command message asking to add a header to one response of a specific endpoint, returning a
 * ResponseHeaderDto; unlike the component variant, it carries no OrganizationId.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.AddResponseHeader;

/// <summary>
/// Both attributes are declared: the specs:write permission and the Editor project role.
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record AddResponseHeaderCommand(
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid EndpointPublicId,
    Guid ResponsePublicId,
    string Name,
    string SchemaType,
    bool Required,
    string? Description,
    string? SchemaFormat,
    string? Example,
    Guid? HeaderComponentPublicId,
    long CreatorUserId) : ICommand<ResponseHeaderDto>, IProjectScoped;
