/*
 * Holds a fixed catalog of the CSS custom properties a portal theme can override, each paired with
 * a short description and grouped by category for display. Every name carries the --rb- prefix,
 * and the groups come back in a set order: colors, layout, typography, spacing and shape, then
 * HTTP method badge colors.
 */
namespace Qualetro.Modules.Documentation.Infrastructure.Portal.Theming;

/// <summary>
/// Provides the list of CSS custom properties available for portal theming,
/// grouped by category. Used by the theme editor UI to help users
/// understand which variables they can override in their CSS.
/// </summary>
public static class CssVariablesDocumentation
{
    /// <summary>
    /// Builds a fresh list on every call, 28 variables in five groups (10 colors, 7 layout, 4
    /// typography, 2 spacing and shape, 5 HTTP methods). Each entry is constructed from a variable
    /// name followed by its description, and the group and entry order here is the order returned.
    /// </summary>
    public static IReadOnlyList<CssVariableGroup> GetVariableGroups() =>
    [
        new("Colors",
        [
            new("--rb-primary", "Primary brand color"),
            new("--rb-primary-foreground", "Text color on primary background"),
            new("--rb-accent", "Accent/highlight color"),
            new("--rb-accent-foreground", "Text color on accent background"),
            new("--rb-background", "Page background color"),
            new("--rb-text", "Main text color"),
            new("--rb-text-muted", "Secondary/muted text color"),
            new("--rb-border", "Border color"),
            new("--rb-code-bg", "Code block background"),
            new("--rb-code-text", "Code block text color"),
        ]),
        new("Layout",
        [
            new("--rb-header-bg", "Header background color"),
            new("--rb-header-text", "Header text color"),
            new("--rb-sidebar-bg", "Sidebar background color"),
            new("--rb-sidebar-text", "Sidebar text color"),
            new("--rb-sidebar-active-bg", "Active sidebar item background"),
            new("--rb-sidebar-active-text", "Active sidebar item text"),
            new("--rb-sidebar-active-indicator", "Active sidebar item indicator bar"),
        ]),
        new("Typography",
        [
            new("--rb-font-family", "Body font family"),
            new("--rb-code-font-family", "Code font family"),
            new("--rb-font-size-base", "Base font size"),
            new("--rb-line-height", "Base line height"),
        ]),
        new("Spacing & Shape",
        [
            new("--rb-border-radius", "Default border radius"),
            new("--rb-shadow", "Default box shadow"),
        ]),
        new("HTTP Methods",
        [
            new("--rb-method-get", "GET method badge color"),
            new("--rb-method-post", "POST method badge color"),
            new("--rb-method-put", "PUT method badge color"),
            new("--rb-method-delete", "DELETE method badge color"),
            new("--rb-method-patch", "PATCH method badge color"),
        ]),
    ];
}

/// <summary>
/// Pairs a category label with its variables, keeping the order in which they were given.
/// </summary>
public record CssVariableGroup(string Category, IReadOnlyList<CssVariableInfo> Variables);
