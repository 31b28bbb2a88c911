/*
 * Immutable command record carrying new logo and favicon URLs, two colours and footer text for one
 * documentation portal in one project, plus the modifying user's id.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Commands.UpdatePortalBranding;

/// <summary>
/// These attributes give the same permission string and Admin minimum role as the portal settings
/// command.
/// </summary>
[RequirePermission("docs:manage-portal")]
[RequireProjectAccess(minimumRole: TeamProjectRole.Admin)]
public record UpdatePortalBrandingCommand(
    Guid ProjectPublicId,
    Guid DocumentationPublicId,
    string LogoUrl,
    string FaviconUrl,
    string PrimaryColor,
    string AccentColor,
    string FooterText,
    long ModifiedByUserId) : ICommand, IProjectScoped;
