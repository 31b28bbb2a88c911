/*
 * Declares a read query for one snippet, addressed by project, documentation, version and snippet
 * ids; its result type is DocSnippetDto, borrowed from the GetDocSnippets namespace.
 */
using MediatR;
using Qualetro.Modules.Documentation.Application.Queries.GetDocSnippets;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Queries.GetDocSnippet;

[RequirePermission("docs:read")]
[RequireProjectAccess]
public record GetDocSnippetQuery(Guid ProjectPublicId, Guid DocumentationPublicId, Guid VersionPublicId, Guid SnippetPublicId)
    : IQuery<DocSnippetDto>, IProjectScoped;
