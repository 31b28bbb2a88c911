/*
 * Requests a read-only list of ProjectHealthDto entries for an organization, keyed only by
 * OrganizationId and gated by RequireOrgMembership.
 */
using System.Collections.Generic;
using Qualetro.Modules.Dashboard.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Dashboard.Application.Queries.GetProjectsHealth;

[RequireOrgMembership]
public record GetProjectsHealthQuery(long OrganizationId)
    : IQuery<IReadOnlyList<ProjectHealthDto>>;
