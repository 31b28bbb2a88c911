/*
 * Carries one documentation page as the page-detail query returns it.
 */
using Qualetro.Modules.Documentation.Domain.Enums;

namespace Qualetro.Modules.Documentation.Application.Queries.GetDocPageDetail;

/// <summary>
/// RowVersion and IsLocked may be omitted, and then default to null and false.
/// </summary>
public record DocPageDetailDto(
    Guid Id,
    string Title,
    string Slug,
    string? Content,
    DocPageType PageType,
    string? StructuredContent,
    string? Icon,
    DateTime CreatedAt,
    DateTime? ModifiedAt,
    string? RowVersion = null,
    bool IsLocked = false);
