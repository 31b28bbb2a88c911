/*
 * Holds one saved page revision with its content fields, creation time and a creator name that may
 * be null.
 */
namespace Qualetro.Modules.Documentation.Application.Queries.GetDocPageRevisions;

public record DocPageRevisionDetailDto(
    Guid Id,
    DateTime CreatedAt,
    string? CreatedByName,
    string Title,
    string? Content,
    string? StructuredContent,
    string? Icon);
