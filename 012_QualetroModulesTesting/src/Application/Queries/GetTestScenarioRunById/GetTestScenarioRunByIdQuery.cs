/*
 * Requests the detail of a single scenario run by its public id within an organization, returning
 * a TestScenarioRunDetailDto.
 */
using Qualetro.Shared.CQRS;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared.Authorization;

namespace Qualetro.Modules.Testing.Application.Queries.GetTestScenarioRunById;

[RequirePermission("tests:read")]
[RequireProjectAccessVia(ProjectScopedResource.ScenarioRun, "RunPublicId", TeamProjectRole.Viewer)]
public record GetTestScenarioRunByIdQuery(
    long OrganizationId,
    Guid RunPublicId) : IQuery<TestScenarioRunDetailDto>;
