/*
 * Query record for a project's settings, returning ProjectSettingsDto; it declares both the
 * projects write permission and Viewer-level project access.
 */
using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Projects.Application.Queries.GetProjectSettings;

[RequirePermission("projects:write")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetProjectSettingsQuery(Guid ProjectPublicId, long UserId) : IQuery<ProjectSettingsDto>, IProjectScoped;
