using MediatR;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Commands.SetCustomDomain
{
    /// <summary>
    /// Attaches a custom domain to a documentation portal. Needs the portal-management permission
    /// and Admin access to the project that ProjectPublicId names.
    /// </summary>
    [RequirePermission("docs:manage-portal")]
    [RequireProjectAccess(TeamProjectRole.Admin)]
    public record SetCustomDomainCommand(
        Guid ProjectPublicId,
        Guid DocumentationPublicId,
        string CustomDomain,
        long ModifiedByUserId) : ICommand<SetCustomDomainResult>, IProjectScoped;

    /// <summary>
    /// Holds the DNS records to create for the domain: a CNAME pointing at CnameTarget, and a TXT
    /// record at TxtRecordHost holding TxtRecordValue.
    /// </summary>
    public record SetCustomDomainResult(
        string CustomDomain,
        string CustomDomainStatus,
        string DnsVerificationToken,
        string CnameTarget,
        string TxtRecordHost,
        string TxtRecordValue);
}
