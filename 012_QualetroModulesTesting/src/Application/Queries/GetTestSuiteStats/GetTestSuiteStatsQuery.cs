/*
 * Asks for statistics of one test suite as a TestSuiteStatsDto; EnvironmentPublicId is optional
 * and stays null unless the caller supplies it.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.Testing.Contracts.Dtos;

namespace Qualetro.Modules.Testing.Application.Queries.GetTestSuiteStats;

[RequirePermission("tests:read")]
[RequireProjectAccessVia(ProjectScopedResource.TestSuite, "TestSuitePublicId")]
public record GetTestSuiteStatsQuery(
    long OrganizationId,
    Guid TestSuitePublicId,
    Guid? EnvironmentPublicId = null
) : IQuery<TestSuiteStatsDto>;
