/*
 * Lists a project's test scenarios, 100 per page by default, naming the project directly through
 * ProjectPublicId and IProjectScoped.
 */
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Queries.GetTestScenarios;

[RequirePermission("tests:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetTestScenariosQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    int Skip = 0,
    int Take = 100) : IQuery<TestScenarioListDto>, IProjectScoped;
