using System.Text.Json;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Identity.Domain.Entities;

/// <summary>
/// One user's dashboard layout within one organization. The lists are stored as JSON text and read
/// back through the Get…List / Get…Dict methods.
/// </summary>
public class UserDashboardPreferences : AuditableEntity, ITenantEntity
{
    /// <summary>
    /// Used for new rows and by ResetToDefault. Changing these constants leaves rows that are
    /// already saved unchanged.
    /// </summary>
    public const string DefaultTimeRangeValue = "Last7Days";
    public const string DefaultLayoutValue = "labels-left-content-right";

    public long UserId { get; private set; }
    public long OrganizationId { get; private set; }

    /// <summary>Yesterday, Last7Days, Last14Days, Last30Days or Last90Days.</summary>
    public string DefaultTimeRange { get; private set; } = DefaultTimeRangeValue;

    public string CurrentLayout { get; private set; } = DefaultLayoutValue;
    /// <summary>
    /// An empty JSON array or object, so the readers return empty collections for a new user.
    /// </summary>
    public string VisibleWidgetsJson { get; private set; } = "[]";
    public string WidgetOrderJson { get; private set; } = "[]";
    public string WidgetSizesJson { get; private set; } = "{}";
    public string FavoriteProjectIdsJson { get; private set; } = "[]";

    private UserDashboardPreferences() { }

    /// <summary>The defaults for a user who has saved nothing yet.</summary>
    public static UserDashboardPreferences CreateDefault(long userId, long organizationId)
    {
        return new UserDashboardPreferences { UserId = userId, OrganizationId = organizationId };
    }

    public void ResetToDefault()
    {
        DefaultTimeRange = DefaultTimeRangeValue;
        CurrentLayout = DefaultLayoutValue;
        VisibleWidgetsJson = "[]";
        WidgetOrderJson = "[]";
        WidgetSizesJson = "{}";
        FavoriteProjectIdsJson = "[]";
    }

    /// <summary>Sets the values given; a null argument keeps the stored value.</summary>
    public void Update(
        string? defaultTimeRange,
        List<string>? visibleWidgets,
        List<string>? widgetOrder,
        Dictionary<string, string>? widgetSizes,
        string? currentLayout,
        List<Guid>? favoriteProjectIds)
    {
        // The values are not checked, so any time range or layout string is stored.
        if (defaultTimeRange is not null) DefaultTimeRange = defaultTimeRange;
        if (currentLayout is not null) CurrentLayout = currentLayout;
        // An empty list stores "[]" and clears the setting, while null keeps the stored value.
        if (visibleWidgets is not null) VisibleWidgetsJson = JsonSerializer.Serialize(visibleWidgets);
        if (widgetOrder is not null) WidgetOrderJson = JsonSerializer.Serialize(widgetOrder);
        if (widgetSizes is not null) WidgetSizesJson = JsonSerializer.Serialize(widgetSizes);
        if (favoriteProjectIds is not null) FavoriteProjectIdsJson = JsonSerializer.Serialize(favoriteProjectIds);
    }

    public List<string> GetVisibleWidgetsList() => Read<List<string>>(VisibleWidgetsJson);

    public List<string> GetWidgetOrderList() => Read<List<string>>(WidgetOrderJson);

    public Dictionary<string, string> GetWidgetSizesDict() => Read<Dictionary<string, string>>(WidgetSizesJson);

    public List<Guid> GetFavoriteProjectIdsList() => Read<List<Guid>>(FavoriteProjectIdsJson);

    /// <summary>
    /// Blank text or a JSON null gives an empty collection. Malformed JSON makes the serializer
    /// throw JsonException.
    /// </summary>
    private static T Read<T>(string json) where T : new()
        => string.IsNullOrWhiteSpace(json) ? new T() : JsonSerializer.Deserialize<T>(json) ?? new T();
}
