/*
 * Sealed record of a mock rule's ids, path pattern, method and response fields, with nullable
 * source endpoint and modified time.
 */
namespace Qualetro.Modules.MockServer.Contracts.Dtos;

public sealed record MockRuleAiContextDto(
    long Id,
    Guid PublicId,
    string PathPattern,
    string Method,
    int ResponseStatusCode,
    string? ResponseContentType,
    string? ResponseBody,
    long? SourceEndpointId,
    DateTimeOffset? ModifiedAt);
