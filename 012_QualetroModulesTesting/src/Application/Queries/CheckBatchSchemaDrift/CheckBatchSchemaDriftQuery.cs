using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.Testing.Contracts.Dtos;

namespace Qualetro.Modules.Testing.Application.Queries.CheckBatchSchemaDrift;

/// <summary>
/// Project access is resolved through the spec named by SpecPublicId.
/// </summary>
[RequirePermission("tests:read")]
[RequireProjectAccessVia(ProjectScopedResource.ApiSpecification, nameof(SpecPublicId))]
public record CheckBatchSchemaDriftQuery(
    long OrganizationId,
    Guid SpecPublicId) : IQuery<BatchSchemaDriftResultDto>;
