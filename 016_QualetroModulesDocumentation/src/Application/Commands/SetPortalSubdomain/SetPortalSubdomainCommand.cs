/*
 * Request to set a documentation portal's subdomain; Subdomain is nullable, and the typed result
 * carries a subdomain back.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Commands.SetPortalSubdomain;

[RequirePermission("docs:manage-portal")]
[RequireProjectAccess(TeamProjectRole.Admin)]
public record SetPortalSubdomainCommand(
    Guid ProjectPublicId,
    Guid DocumentationPublicId,
    string? Subdomain,
    long ModifiedByUserId
) : ICommand<SetPortalSubdomainResult>, IProjectScoped;

/// <summary>
/// Returned by the command above; Subdomain here may also be null.
/// </summary>
public record SetPortalSubdomainResult(string? Subdomain);
