/*
 * Read-only query for a spec's documentation settings, addressed by organization ID plus project
 * and spec public IDs, returning a DocSettingsDto.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetDocSettings;

/// <summary>
/// Callers must hold the specs:read permission and Viewer access on the project.
/// </summary>
[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetDocSettingsQuery(long OrganizationId, Guid ProjectPublicId, Guid SpecPublicId)
    : IQuery<DocSettingsDto>, IProjectScoped;
