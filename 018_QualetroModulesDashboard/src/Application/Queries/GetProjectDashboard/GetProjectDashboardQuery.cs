/*
 * Requests one project's dashboard by organization id and project Guid; unlike the
 * organization-wide queries, it carries RequireProjectAccess and implements IProjectScoped.
 */
using System;
using Qualetro.Modules.Dashboard.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Dashboard.Application.Queries.GetProjectDashboard;

[RequireProjectAccess]
public record GetProjectDashboardQuery(
    long OrganizationId,
    Guid ProjectPublicId
) : IQuery<ProjectDashboardDto>, IProjectScoped;
