/*
 * Declares two guidance read queries that need security:read; unlike the project queries, neither
 * carries an organization id or a project scope.
 */
using Qualetro.Modules.Security.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Security.Application.Queries.GetGuidance;

[RequirePermission("security:read")]
public sealed record GetGuidanceByIdQuery(string GuidanceId)
    : IQuery<GuidanceEntryDto>;

/// <summary>
/// With no members, all instances of this record compare equal.
/// </summary>
[RequirePermission("security:read")]
public sealed record ListGuidanceQuery() : IQuery<IReadOnlyList<GuidanceEntryDto>>;
