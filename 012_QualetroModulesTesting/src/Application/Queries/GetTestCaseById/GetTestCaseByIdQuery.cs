/*
 * Query record asking for one test case's detail DTO, identified by organization id and the case's
 * public Guid.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Queries.GetTestCaseById;

/// <summary>
/// Viewer-level project access is resolved through the test case that the Guid names.
/// </summary>
[RequirePermission("tests:read")]
[RequireProjectAccessVia(ProjectScopedResource.TestCase, nameof(TestCasePublicId), TeamProjectRole.Viewer)]
public record GetTestCaseByIdQuery(
    long OrganizationId,
    Guid TestCasePublicId
) : IQuery<Contracts.Dtos.TestCaseDetailDto>;
