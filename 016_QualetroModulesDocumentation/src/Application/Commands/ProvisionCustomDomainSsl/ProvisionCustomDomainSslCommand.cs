using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Commands.ProvisionCustomDomainSsl;

/// <summary>
/// Unlike the other commands here, this one returns a ProvisionCustomDomainSslResult. Requires
/// docs:manage-portal and admin access.
/// </summary>
[RequirePermission("docs:manage-portal")]
[RequireProjectAccess(TeamProjectRole.Admin)]
public record ProvisionCustomDomainSslCommand(
    Guid ProjectPublicId,
    Guid DocumentationPublicId,
    long ModifiedByUserId) : ICommand<ProvisionCustomDomainSslResult>, IProjectScoped;
