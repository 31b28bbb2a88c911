using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Queries.GetScenarioFolders;

/// <summary>
/// Authorization: project-level via ProjectPublicId.
/// </summary>
[RequirePermission("tests:read")]
[RequireProjectAccess]
public record GetScenarioFoldersQuery(long OrganizationId, Guid ProjectPublicId) : IQuery<ScenarioFolderListDto>, IProjectScoped;
