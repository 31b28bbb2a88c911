/*
 * Immutable record holding everything captured for one handled request, pairing the incoming
 * request with the response sent back.
 */
using System;

namespace Qualetro.Modules.MockServer.Contracts.Dtos;

/// <summary>
/// Being a positional record, two instances with equal field values compare equal.
/// </summary>
public record MockRequestLogDetailDto(
    Guid Id,
    Guid? MatchedRuleId,
    string MatchedRuleName,
    string RequestMethod,
    string RequestPath,
    string RequestQuery,
    string RequestHeaders,
    string? RequestBody,
    string ClientIp,
    int ResponseStatusCode,
    string ResponseHeaders,
    string? ResponseBody,
    bool WasProxied,
    DateTime Timestamp,
    long ElapsedMilliseconds,
    string? ResolvedVersion,
    string? VersioningStrategy,
    bool WasFallback);
