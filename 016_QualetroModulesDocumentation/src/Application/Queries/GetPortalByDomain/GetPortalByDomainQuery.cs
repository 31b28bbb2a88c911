using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Queries.GetPortalByDomain;

/// <summary>
/// Endpoint anônimo de bootstrap do portal: resolve a configuração do portal
/// (Documentation, caminho base no storage, org e projeto) por domínio próprio,
/// subdomínio ou slug.
/// </summary>
[AllowAnonymousRequest("Anonymous portal bootstrap: resolves portal config by custom domain, subdomain or slug.")]
public record GetPortalByDomainQuery(
    string Domain,
    string OrgSlug,
    string? ProjectSlug,
    string? Subdomain = null
) : IQuery<GetPortalByDomainResult>;

/// <summary>
/// Anonymous callers receive this record, so any caller who knows a domain or slug sees every
/// field. A field added here becomes public with no permission check.
/// </summary>
public record GetPortalByDomainResult(
    Guid DocumentationPublicId,
    string BlobStorageBasePath,
    string OrgSlug,
    string ProjectSlug
);
