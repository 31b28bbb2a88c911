using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Queries.GetResolvedAuth;

/// <summary>
/// Authorization: resource-scoped via EntityPublicId.
/// </summary>
[RequirePermission("tests:read")]
[RequireProjectAccessVia(ProjectScopedResource.PreTestStep, "EntityPublicId")]
public record GetResolvedAuthQuery(long OrganizationId, Guid EntityPublicId, string EntityType, Guid? EnvironmentPublicId = null) : IQuery<ResolvedAuthDto>;
