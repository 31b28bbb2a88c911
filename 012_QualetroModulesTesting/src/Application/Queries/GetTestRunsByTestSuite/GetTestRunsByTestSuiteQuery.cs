/*
 * Carries a paged, filterable read of one test suite's runs, answered with a TestRunListDto;
 * omitted arguments default to Skip 0, Take 20, filter All, and no current user or environment.
 */
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Queries.GetTestRunsByTestSuite;

[RequirePermission("tests:read")]
[RequireProjectAccessVia(ProjectScopedResource.TestSuite, "TestSuitePublicId", TeamProjectRole.Viewer)]
public record GetTestRunsByTestSuiteQuery(
    long OrganizationId,
    Guid TestSuitePublicId,
    int Skip = 0,
    int Take = 20,
    TestRunFilter Filter = TestRunFilter.All,
    long? CurrentUserId = null,
    Guid? EnvironmentPublicId = null) : IQuery<TestRunListDto>;
