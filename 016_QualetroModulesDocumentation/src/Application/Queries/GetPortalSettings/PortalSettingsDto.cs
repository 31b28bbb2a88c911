/*
 * Bundles display, feature-toggle, script, versioning and address settings with the last build's
 * details into one immutable positional record.
 */
using System;
using System.Collections.Generic;

namespace Qualetro.Modules.Documentation.Application.Queries.GetPortalSettings;

/// <summary>
/// Record equality compares members by value, but PlaygroundEnvironmentIds is compared through the
/// list object's own Equals, usually by reference, so equal IDs in separate lists can make two DTOs
/// unequal; VersionHistoryLimit is nullable, so an absent limit stays distinct from zero.
/// </summary>
public record PortalSettingsDto(
    bool PortalEnabled,
    string Theme,
    string BackgroundColor,
    string FontFamily,
    string CodeFontFamily,
    bool EnableDarkMode,
    string SiteTitle,
    string MetaDescription,
    string OgImageUrl,
    string HeadScripts,
    string BodyScripts,
    bool EnableSearch,
    bool EnablePlayground,
    bool EnableCodeExamples,
    bool EnableAiChat,
    bool EnableFeedback,
    bool EnableTableOfContents,
    bool HideQualetroBranding,
    bool ShowVersionSwitcher,
    int? VersionHistoryLimit,
    bool ShowDeprecationInfo,
    string CustomCss,
    bool EnableCopyPageMarkdown,
    bool EnableDownloadApiSpec,
    bool EnableOpenInChatGpt,
    bool EnableOpenInClaude,
    bool ShowFullyQualifiedSchemaNames,
    IReadOnlyList<Guid> PlaygroundEnvironmentIds,
    string PortalSubdomain,
    string PublicUrl,
    PortalLastBuildDto LastBuild);
