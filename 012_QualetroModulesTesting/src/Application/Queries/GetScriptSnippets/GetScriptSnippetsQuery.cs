using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Queries.GetScriptSnippets;

/// <summary>
/// Authorization: project-level via ProjectPublicId.
/// </summary>
[RequirePermission("tests:read")]
[RequireProjectAccess]
public record GetScriptSnippetsQuery(long OrganizationId, Guid ProjectPublicId, int Skip = 0, int Take = 50, string? SearchTerm = null) : IQuery<ScriptSnippetListDto>, IProjectScoped;
