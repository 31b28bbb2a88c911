using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.AddResponse;

/// <summary>
/// Add a response to an endpoint.
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record AddResponseCommand(
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid EndpointPublicId,
    int StatusCode,
    string? Description,
    string ContentType,
    string? SchemaJson,
    string? Example,
    string? Headers,
    Guid? SchemaPublicId,
    Guid? ResponseComponentPublicId,
    long CreatorUserId
) : ICommand<ResponseDto>, IProjectScoped;
