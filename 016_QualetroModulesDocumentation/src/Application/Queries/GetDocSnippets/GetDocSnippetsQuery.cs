/*
 * Declares the query that lists every snippet of one documentation version, with docs:read
 * permission and project access attributes, plus the DocSnippetDto record that the single-snippet
 * query also returns.
 */
using MediatR;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Queries.GetDocSnippets;

[RequirePermission("docs:read")]
[RequireProjectAccess]
public record GetDocSnippetsQuery(Guid ProjectPublicId, Guid DocumentationPublicId, Guid VersionPublicId)
    : IQuery<List<DocSnippetDto>>, IProjectScoped;

public record DocSnippetDto(
    Guid Id,
    string Name,
    string Slug,
    string Content,
    string? Description,
    int UsageCount,
    DateTime CreatedAt,
    DateTime? ModifiedAt,
    string? RowVersion = null
);
