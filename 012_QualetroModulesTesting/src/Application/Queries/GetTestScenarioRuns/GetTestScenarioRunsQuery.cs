/*
 * Requests a page of one scenario's runs, with Skip 0 and Take 20 by default.
 */
using Qualetro.Shared.CQRS;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared.Authorization;

namespace Qualetro.Modules.Testing.Application.Queries.GetTestScenarioRuns;

/// <summary>
/// ScenarioPublicId is named here in a string literal, which a rename does not update.
/// </summary>
[RequirePermission("tests:read")]
[RequireProjectAccessVia(ProjectScopedResource.TestScenario, "ScenarioPublicId", TeamProjectRole.Viewer)]
public record GetTestScenarioRunsQuery(
    long OrganizationId,
    Guid ScenarioPublicId,
    int Skip = 0,
    int Take = 20) : IQuery<TestScenarioRunListDto>;
