/*
 * Summary form of a logged request used in listings; it leaves out the detail record's headers,
 * bodies, client address and matched rule id.
 */
using System;

namespace Qualetro.Modules.MockServer.Contracts.Dtos;

public record MockRequestLogDto(
    Guid Id,
    string RequestMethod,
    string RequestPath,
    string RequestQuery,
    int ResponseStatusCode,
    bool WasProxied,
    string MatchedRuleName,
    DateTime Timestamp,
    long ElapsedMilliseconds,
    string? ResolvedVersion,
    bool WasFallback);
