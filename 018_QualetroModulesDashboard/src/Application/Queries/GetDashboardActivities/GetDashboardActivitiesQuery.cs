/*
 * Carries the parameters for fetching an organization's dashboard activities as an
 * ActivityListDto; Limit defaults to 20, and ProjectPublicId and Types default to null.
 */
using System;
using Qualetro.Modules.Dashboard.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Dashboard.Application.Queries.GetDashboardActivities;

[RequireOrgMembership]
public record GetDashboardActivitiesQuery(
    long     OrganizationId,
    int      Limit           = 20,
    Guid?    ProjectPublicId = null,
    string[]? Types          = null
) : IQuery<ActivityListDto>;
