namespace Qualetro.Shared.Configuration;

/// <summary>
/// Rollout and safety gates for the SSO team-connection feature.
/// </summary>
public class SsoFeatureFlagOptions
{
    /// <summary>
    /// Configuration section this binds from; a missing key leaves creation enabled.
    /// </summary>
    public const string SectionName = "SsoFeatureFlags";

    /// <summary>
    /// Gates establishing a new team connection.
    /// </summary>
    public bool CreateConnectionEnabled { get; set; } = true;
}
