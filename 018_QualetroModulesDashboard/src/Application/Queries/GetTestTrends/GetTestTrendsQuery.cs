/*
 * Carries a request for one organization's test trend data over a period, optionally narrowed to
 * one project, answered as a read-only list.
 */
using MediatR;
using Qualetro.Modules.Dashboard.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Dashboard.Application.Queries.GetTestTrends;

/// <summary>
/// Callers that omit them get Period "30d" and no project filter.
/// </summary>
[RequireOrgMembership]
public record GetTestTrendsQuery(
    long OrganizationId,
    string Period = "30d",
    Guid? ProjectPublicId = null) : IQuery<IReadOnlyList<TestTrendDataDto>>;
