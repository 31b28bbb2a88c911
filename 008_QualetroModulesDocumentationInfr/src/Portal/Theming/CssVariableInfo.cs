namespace Qualetro.Modules.Documentation.Infrastructure.Portal.Theming;

/// <summary>One CSS custom property that a portal theme can override, with its description.</summary>
public record CssVariableInfo(string Name, string Description);
