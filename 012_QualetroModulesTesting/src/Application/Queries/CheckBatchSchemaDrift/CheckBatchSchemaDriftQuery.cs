using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.Testing.Contracts.Dtos;

namespace Qualetro.Modules.Testing.Application.Queries.CheckBatchSchemaDrift;

/// <summary>
/// Only the tests:read permission is required here; no project role is checked for SpecId.
/// </summary>
[RequirePermission("tests:read")]
public record CheckBatchSchemaDriftQuery(
    long OrganizationId,
    long SpecId) : IQuery<BatchSchemaDriftResultDto>;
