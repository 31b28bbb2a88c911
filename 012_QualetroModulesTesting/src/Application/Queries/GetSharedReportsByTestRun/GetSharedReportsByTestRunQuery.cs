/*
 * Query record listing the shared reports of one test run in an organization, returned as a
 * read-only list.
 */
using MediatR;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Queries.GetSharedReportsByTestRun;

/// <summary>
/// Project access is checked through the test run named by TestRunPublicId, because the query
/// carries no project id.
/// </summary>
[RequirePermission("tests:read")]
[RequireProjectAccessVia(ProjectScopedResource.TestRun, nameof(TestRunPublicId))]
public record GetSharedReportsByTestRunQuery(
    long OrganizationId,
    Guid TestRunPublicId
) : IQuery<IReadOnlyList<SharedReportDto>>;
