using MediatR;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.AddEndpointSecurityScheme;

/// <summary>
/// Adds a security scheme requirement to an endpoint.
/// </summary>
[RequireProjectAccess(TeamProjectRole.Editor)]
[RequirePermission("specs:write")]
public record AddEndpointSecuritySchemeCommand(
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid EndpointPublicId,
    Guid SecuritySchemeComponentPublicId,
    string[] Scopes,
    long CreatorUserId
) : ICommand<EndpointSecuritySchemeDto>, IProjectScoped;
