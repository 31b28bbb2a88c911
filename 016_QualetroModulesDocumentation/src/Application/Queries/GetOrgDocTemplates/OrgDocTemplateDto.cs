/*
 * Holds one org doc template as returned by the single-template query.
 */
using Qualetro.Modules.Documentation.Domain.Enums;

namespace Qualetro.Modules.Documentation.Application.Queries.GetOrgDocTemplates;

/// <summary>
/// RowVersion defaults to null, so callers can omit it.
/// </summary>
public record OrgDocTemplateDto(
    Guid Id,
    DocPageType PageType,
    string Name,
    string? Description,
    string Content,
    int SortOrder,
    DateTime CreatedAt,
    DateTime? ModifiedAt,
    string? RowVersion = null);
