/*
 * Asks for the details of one test suite, identified by its public Guid within an organization,
 * answered as a TestSuiteDetailDto.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.Testing.Contracts.Dtos;

namespace Qualetro.Modules.Testing.Application.Queries.GetTestSuiteById;

[RequirePermission("tests:read")]
[RequireProjectAccessVia(ProjectScopedResource.TestSuite, "TestSuitePublicId")]
public record GetTestSuiteByIdQuery(
    long OrganizationId,
    Guid TestSuitePublicId
) : IQuery<TestSuiteDetailDto>;
