/*
 * Defines a command that tests an organization's SSO connection, requiring the org:manage-security
 * permission, and the result it returns.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Commands.TestSsoConnection;

[RequirePermission("org:manage-security")]
public record TestSsoConnectionCommand(
    Guid OrganizationPublicId,
    Guid ConnectionPublicId,
    long UserId) : ICommand<TestSsoConnectionResult>;

/// <summary>
/// Returns a state token, a login URL and an expiry given in seconds.
/// </summary>
public record TestSsoConnectionResult(
    string StateToken,
    string UniversalLoginUrl,
    int ExpiresInSeconds);
