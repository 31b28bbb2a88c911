/*
 * Carries the request for one test suite's schedule list, answered as a TestScheduleListDto, with
 * Skip and Take defaulting to 0 and 100.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.Testing.Contracts.Dtos;

namespace Qualetro.Modules.Testing.Application.Queries.GetTestSchedules;

/// <summary>
/// "TestSuitePublicId" names this record's own property, so project access is resolved through the
/// test suite it identifies.
/// </summary>
[RequirePermission("tests:read")]
[RequireProjectAccessVia(ProjectScopedResource.TestSuite, "TestSuitePublicId")]
public record GetTestSchedulesQuery(
    long OrganizationId,
    Guid TestSuitePublicId,
    int Skip = 0,
    int Take = 100
) : IQuery<TestScheduleListDto>;
