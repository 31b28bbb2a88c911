using Qualetro.Modules.MockServer.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.MockServer.Application.Commands.RegenerateMockServerToken;

/// <summary>
/// Command to regenerate the token for an existing mock server.
/// </summary>
[RequirePermission("mock-server:manage")]
[RequireProjectAccess(TeamProjectRole.Admin)]
public record RegenerateMockServerTokenCommand(
    long OrganizationId,
    long UserId,
    Guid ProjectPublicId,
    string BaseUrl) : ICommand<MockServerDetailDto>, IProjectScoped;
