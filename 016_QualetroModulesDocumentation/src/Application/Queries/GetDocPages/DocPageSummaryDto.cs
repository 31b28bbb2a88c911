/*
 * Summarizes one page by id, title, slug, page type and creation time. The modification time is
 * nullable.
 */
using Qualetro.Modules.Documentation.Domain.Enums;

namespace Qualetro.Modules.Documentation.Application.Queries.GetDocPages;

public record DocPageSummaryDto(
    Guid Id,
    string Title,
    string Slug,
    DocPageType PageType,
    DateTime CreatedAt,
    DateTime? ModifiedAt);
