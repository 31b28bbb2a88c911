/*
 * Requests the detail of one test scenario by its public id within an organization, answered with
 * a TestScenarioDetailDto.
 */
using Qualetro.Shared.CQRS;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared.Authorization;

namespace Qualetro.Modules.Testing.Application.Queries.GetTestScenarioById;

[RequirePermission("tests:read")]
[RequireProjectAccessVia(ProjectScopedResource.TestScenario, "ScenarioPublicId", TeamProjectRole.Viewer)]
public record GetTestScenarioByIdQuery(long OrganizationId, Guid ScenarioPublicId) : IQuery<TestScenarioDetailDto>;
