/*
 * Query record asking for a page of the data sets under one test suite, returned as a list DTO.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Queries.GetTestDataSets;

/// <summary>
/// As with the test case list, access resolves through the suite, and Skip 0 and Take 100 are the
/// defaults.
/// </summary>
[RequirePermission("tests:read")]
[RequireProjectAccessVia(ProjectScopedResource.TestSuite, nameof(TestSuitePublicId), TeamProjectRole.Viewer)]
public record GetTestDataSetsQuery(
    long OrganizationId,
    Guid TestSuitePublicId,
    int Skip = 0,
    int Take = 100
) : IQuery<Contracts.Dtos.TestDataSetListDto>;
