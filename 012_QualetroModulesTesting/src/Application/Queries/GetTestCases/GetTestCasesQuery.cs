/*
 * Query record asking for a page of the test cases in one test suite, returned as a list DTO.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Queries.GetTestCases;

/// <summary>
/// Access is resolved through the parent suite rather than the cases; Skip and Take default to 0
/// and 100.
/// </summary>
[RequirePermission("tests:read")]
[RequireProjectAccessVia(ProjectScopedResource.TestSuite, nameof(TestSuitePublicId), TeamProjectRole.Viewer)]
public record GetTestCasesQuery(
    long OrganizationId,
    Guid TestSuitePublicId,
    int Skip = 0,
    int Take = 100
) : IQuery<Contracts.Dtos.TestCaseListDto>;
