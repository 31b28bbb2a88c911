using Qualetro.Shared.CQRS;
using Qualetro.Shared.Authorization;

namespace Qualetro.Modules.Documentation.Application.Queries.GetPortalSettings;

/// <summary>
/// Gets portal customization settings for a documentation project.
/// </summary>
[RequirePermission("docs:manage-portal")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetPortalSettingsQuery(Guid ProjectPublicId, Guid DocumentationPublicId, long OrganizationId) : IQuery<PortalSettingsDto>, IProjectScoped;
