using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.ProxyRequest;

/// <summary>
/// Any project member with test-write permission can send a request to an arbitrary URL through the
/// server. The body is optional, and the response comes back as a ProxyResponseDto.
/// </summary>
[RequireProjectAccess(TeamProjectRole.Editor)]
[RequirePermission("tests:write")]
public record ProxyRequestCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    string Url,
    string Method,
    Dictionary<string, string> Headers,
    string? Body,
    int TimeoutSeconds,
    long UserId,
    // Optional: environment whose variables should be substituted into Url/Headers/Body
    // before the proxy call. Lets the frontend pass raw templates (e.g. "{{BASE_URL}}/api/x")
    // without having to send the resolved variable map itself.
    Guid? EnvironmentPublicId = null)
    : ICommand<ProxyResponseDto>, IProjectScoped;
