/*
 * Carries optional request-log filter criteria as nullable fields, with paging that defaults to
 * Skip 0 and Take 50.
 */
namespace Qualetro.Modules.MockServer.Contracts.Dtos;

public record MockRequestLogFilterDto(
    string? Method,
    string? PathContains,
    int? StatusCode,
    bool? WasProxied,
    DateTime? FromTimestamp,
    DateTime? ToTimestamp,
    string? ResolvedVersion = null,
    int Skip = 0,
    int Take = 50);
