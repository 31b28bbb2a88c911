namespace Qualetro.Modules.Identity.Contracts.Dtos;

#nullable enable


/// <summary>
/// Dashboard preferences DTO.
/// </summary>
/// <param name="DefaultTimeRange">Default time range for metrics. Allowed values: Yesterday, Last7Days, Last14Days, Last30Days, Last90Days.</param>
/// <param name="VisibleWidgets">Widget keys that are currently visible on the dashboard.</param>
/// <param name="WidgetOrder">Widget keys in display order.</param>
/// <param name="WidgetSizes">Per-widget column size override. Keys are widget keys, values are size strings ("full", "left", "right").
/// Widgets can be resized independently of the column they currently reside in.</param>
/// <param name="CurrentLayout">Current layout preset (e.g., "labels-left-content-right", "content-left-labels-right").</param>
/// <param name="FavoriteProjectIds">IDs of favorite projects.</param>
public record DashboardPreferencesDto(
    string DefaultTimeRange,
    System.Collections.Generic.List<string> VisibleWidgets,
    System.Collections.Generic.List<string> WidgetOrder,
    System.Collections.Generic.Dictionary<string, string> WidgetSizes,
    string CurrentLayout,
    System.Collections.Generic.List<System.Guid> FavoriteProjectIds);
