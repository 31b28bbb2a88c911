/*
 * Query record asking for one test run's detail DTO by organization id and public Guid, with
 * access resolved through that run.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Queries.GetTestRunById;

[RequirePermission("tests:read")]
[RequireProjectAccessVia(ProjectScopedResource.TestRun, nameof(TestRunPublicId), TeamProjectRole.Viewer)]
public record GetTestRunByIdQuery(
    long OrganizationId,
    Guid TestRunPublicId
) : IQuery<Contracts.Dtos.TestRunDetailDto>;
