/*
 * Immutable command record carrying a full set of portal settings for one documentation within one
 * project, along with the modifying user's id. Every parameter after ModifiedByUserId has a
 * default, so callers may leave those out.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Commands.UpdatePortalSettings;

/// <summary>
/// Defaults: version switcher, deprecation info, page-markdown copy and spec download are on. Both
/// open-in-chat options and fully qualified schema names are off. The history limit, custom CSS and
/// environment id list default to null.
/// </summary>
[RequirePermission("docs:manage-portal")]
[RequireProjectAccess(minimumRole: TeamProjectRole.Admin)]
public record UpdatePortalSettingsCommand(
    Guid ProjectPublicId,
    Guid DocumentationPublicId,
    bool PortalEnabled,
    string? SiteTitle,
    string? MetaDescription,
    string? OgImageUrl,
    string? HeadScripts,
    string? BodyScripts,
    bool EnableSearch,
    bool EnablePlayground,
    bool EnableCodeExamples,
    bool EnableAiChat,
    bool EnableFeedback,
    bool EnableTableOfContents,
    bool HideQualetroBranding,
    long ModifiedByUserId,
    bool ShowVersionSwitcher = true,
    int? VersionHistoryLimit = null,
    string? CustomCss = null,
    bool ShowDeprecationInfo = true,
    bool EnableCopyPageMarkdown = true,
    bool EnableDownloadApiSpec = true,
    bool EnableOpenInChatGpt = false,
    bool EnableOpenInClaude = false,
    bool ShowFullyQualifiedSchemaNames = false,
    IReadOnlyList<Guid>? PlaygroundEnvironmentIds = null) : ICommand, IProjectScoped;
