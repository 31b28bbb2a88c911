/*
 * Query record asking for one test result's detail DTO by organization id and public Guid, with
 * access resolved through that result.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Queries.GetTestResultById;

[RequirePermission("tests:read")]
[RequireProjectAccessVia(ProjectScopedResource.TestResult, nameof(TestResultPublicId), TeamProjectRole.Viewer)]
public record GetTestResultByIdQuery(
    long OrganizationId,
    Guid TestResultPublicId
) : IQuery<Contracts.Dtos.TestResultDetailDto>;
