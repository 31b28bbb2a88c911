/*
 * Summarizes a page for the tree by identity, title, slug, icon and page kind.
 */
using Qualetro.Modules.Documentation.Domain.Enums;

namespace Qualetro.Modules.Documentation.Application.Queries.GetDocTree;

public record DocTreePageDto(
    Guid Id,
    string Title,
    string Slug,
    DocPageType PageType,
    string? Icon);
