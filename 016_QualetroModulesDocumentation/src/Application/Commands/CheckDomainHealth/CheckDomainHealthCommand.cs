/*
 * Declares a project-scoped command, gated by docs:manage-portal and Editor project access, whose
 * result reports DNS and SSL validity, an optional error and the check time.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Commands.CheckDomainHealth;

[RequirePermission("docs:manage-portal")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record CheckDomainHealthCommand(Guid ProjectPublicId, Guid DocumentationPublicId) : ICommand<DomainHealthResult>, IProjectScoped;
public record DomainHealthResult(bool DnsValid, bool SslValid, string? Error, DateTime CheckedAt);
