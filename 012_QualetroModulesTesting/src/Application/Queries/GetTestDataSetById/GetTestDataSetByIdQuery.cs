/*
 * Query record asking for one test data set's detail DTO, identified by organization id and public
 * Guid.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Queries.GetTestDataSetById;

/// <summary>
/// Viewer-level project access is resolved through the data set itself.
/// </summary>
[RequirePermission("tests:read")]
[RequireProjectAccessVia(ProjectScopedResource.TestDataSet, nameof(TestDataSetPublicId), TeamProjectRole.Viewer)]
public record GetTestDataSetByIdQuery(
    long OrganizationId,
    Guid TestDataSetPublicId
) : IQuery<Contracts.Dtos.TestDataSetDetailDto>;
