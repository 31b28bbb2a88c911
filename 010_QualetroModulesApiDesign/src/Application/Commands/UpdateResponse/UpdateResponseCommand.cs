using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.UpdateResponse;

/// <summary>
/// Command to update an existing response.
/// </summary>
[RequireProjectAccess(TeamProjectRole.Editor)]
[RequirePermission("specs:write")]
public record UpdateResponseCommand(
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid EndpointPublicId,
    Guid ResponsePublicId,
    int StatusCode,
    string Description,
    string ContentType,
    string? SchemaJson,
    string? Example,
    string? Headers,
    Guid? SchemaPublicId,
    long ModifierUserId,
    byte[] ExpectedRowVersion,
    Guid? ResponseComponentPublicId = null,
    string? ExampleFixtureName = null,
    string? ExampleFixturePipe = null) : ICommand<ConcurrencyResult>, IProjectScoped;
