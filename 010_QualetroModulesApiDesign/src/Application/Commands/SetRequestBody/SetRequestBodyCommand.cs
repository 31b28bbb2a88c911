using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.SetRequestBody;

/// <summary>
/// Callers need Editor access to the project and the specs:write permission; a null
/// ExpectedRowVersion sends no concurrency token, while a supplied one is meant to match the stored
/// row.
/// </summary>
[RequireProjectAccess(TeamProjectRole.Editor)]
[RequirePermission("specs:write")]
public record SetRequestBodyCommand(
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid EndpointPublicId,
    string ContentType,
    bool Required,
    string Description,
    string SchemaJson,
    string Example,
    Guid? SchemaPublicId,
    Guid? RequestBodyComponentPublicId,
    long UserId,
    byte[]? ExpectedRowVersion = null,
    string? ExampleFixtureName = null,
    string? ExampleFixturePipe = null) : ICommand<RequestBodyDto>, IProjectScoped;
