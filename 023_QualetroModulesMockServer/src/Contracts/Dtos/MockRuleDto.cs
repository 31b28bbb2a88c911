/*
 * Immutable record carrying a mock rule's matching fields, response status code, source spec
 * version link, flags and timestamps.
 */
using Qualetro.Modules.MockServer.Domain.Enums;

namespace Qualetro.Modules.MockServer.Contracts.Dtos;

/// <summary>
/// RowVersion is the only optional parameter and defaults to null, so callers can build the record
/// without it.
/// </summary>
public record MockRuleDto(
    Guid Id,
    string Name,
    string? Description,
    string PathPattern,
    HttpMethodType? Method,
    int Priority,
    bool IsActive,
    int ResponseStatusCode,
    Guid? SourceSpecVersionId,
    string? SourceSpecVersionNumber,
    bool IsStale,
    bool IsFollowingDraftLive,
    DateTime CreatedAt,
    DateTime? ModifiedAt,
    string? RowVersion = null);
