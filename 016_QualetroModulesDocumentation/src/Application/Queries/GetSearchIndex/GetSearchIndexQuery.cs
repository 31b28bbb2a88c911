/*
 * Query record for the search index of one documentation version, answered with a
 * SearchIndexResponse that holds the whole index as a single string.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Queries.GetSearchIndex;

[RequirePermission("docs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetSearchIndexQuery(
    Guid ProjectPublicId,
    Guid DocumentationPublicId,
    Guid VersionPublicId,
    long OrganizationId) : IQuery<SearchIndexResponse>, IProjectScoped;

public record SearchIndexResponse(string SearchIndex);
