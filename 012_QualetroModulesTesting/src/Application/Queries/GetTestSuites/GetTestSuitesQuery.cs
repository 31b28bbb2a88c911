/*
 * Requests one project's test suites as a TestSuiteListDto, with Skip and Take defaulting to 0 and
 * 100 when omitted.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.Testing.Contracts.Dtos;

namespace Qualetro.Modules.Testing.Application.Queries.GetTestSuites;

[RequirePermission("tests:read")]
[RequireProjectAccess]
public record GetTestSuitesQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    int Skip = 0,
    int Take = 100
) : IQuery<TestSuiteListDto>, IProjectScoped;
