using MediatR;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Queries.GetDomainHealth;

[RequirePermission("domains:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetDomainHealthQuery(
    Guid ProjectPublicId,
    Guid CustomDomainPublicId,
    long OrganizationId) : IQuery<DomainHealthDto>;

/// <summary>
/// DNS and certificate health are reported as separate flags. Error and LastCheckedAt are nullable,
/// so callers must handle a result with neither set.
/// </summary>
public record DomainHealthDto(
    bool DnsValid,
    bool SslValid,
    string? Error,
    DateTime? LastCheckedAt);
