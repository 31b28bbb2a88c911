namespace Qualetro.Modules.Dashboard.Infrastructure.Handlers;

/// <summary>
/// The columns of a mock rule that GlobalSearchQueryHandler's MapMockRule turns into a search hit.
/// </summary>
internal sealed record MockRuleRow<TPublicId, TMockServerId, TName, TPathPattern, TDescription, TMethod>(
    TPublicId PublicId,
    TMockServerId MockServerId,
    TName Name,
    TPathPattern PathPattern,
    TDescription Description,
    TMethod Method);

/// <summary>
/// The columns of an organization document that MapOrgDoc turns into a search hit.
/// </summary>
internal sealed record OrgDocRow<TPublicId, TTitle, TSlug, TType, TContent>(
    TPublicId PublicId,
    TTitle Title,
    TSlug Slug,
    TType Type,
    TContent Content);

/// <summary>
/// The columns of an endpoint tag that MapApiSpec turns into a search hit, with the spec it belongs to.
/// </summary>
internal sealed record ApiSpecRow<TPublicId, TApiSpecificationId, TName, TDescription>(
    TPublicId PublicId,
    TApiSpecificationId ApiSpecificationId,
    TName Name,
    TDescription Description);
