/*
 * Record of one unmatched endpoint entity, with nullable status code and inline schema preview.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record UnmatchedItemDto(
    Guid EndpointId,
    string EndpointPath,
    string EndpointMethod,
    string EntityType,
    int? StatusCode,
    string? InlineSchemaPreview);
