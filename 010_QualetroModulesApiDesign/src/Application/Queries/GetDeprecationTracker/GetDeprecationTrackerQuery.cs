/*
 * Asks for an organization's deprecation items, answered as a read-only list of DeprecationItemDto
 * rows.
 */
using System.Collections.Generic;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetDeprecationTracker;

/// <summary>
/// This query requires organization membership rather than a named permission or a project role.
/// </summary>
[RequireOrgMembership]
public record GetDeprecationTrackerQuery(long OrganizationId)
    : IQuery<IReadOnlyList<DeprecationItemDto>>;
