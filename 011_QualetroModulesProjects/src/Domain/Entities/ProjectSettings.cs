using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Projects.Domain.Entities;

/// <summary>
/// Per-project settings, one row per project. New settings have every module enabled, "json" as
/// the response format and a 30-second request timeout.
/// </summary>
public class ProjectSettings : AuditableEntity, ITenantEntity
{
    public const string DefaultResponseFormatValue = "json";
    public const int DefaultRequestTimeoutSecondsValue = 30;

    public long OrganizationId { get; private set; }
    public long ProjectId { get; private set; }
    public Project Project { get; private set; } = null!;

    /// <summary>
    /// Internal id of the environment used when a request names none; null when unset.
    /// </summary>
    public long? DefaultEnvironmentId { get; private set; }
    public bool EnableMockServer { get; private set; } = true;
    public bool EnableApiTesting { get; private set; } = true;
    public bool EnableAutoDocumentation { get; private set; } = true;
    public string DefaultResponseFormat { get; private set; } = DefaultResponseFormatValue;
    public int RequestTimeoutSeconds { get; private set; } = DefaultRequestTimeoutSecondsValue;

    private ProjectSettings() { }

    public static ProjectSettings CreateDefault(long projectId)
    {
        return new ProjectSettings
        {
            ProjectId = projectId,
            EnableMockServer = true,
            EnableApiTesting = true,
            EnableAutoDocumentation = true,
            DefaultResponseFormat = DefaultResponseFormatValue,
            RequestTimeoutSeconds = DefaultRequestTimeoutSecondsValue
        };
    }

    /// <summary>
    /// Replaces every value at once; the default environment is set separately.
    /// </summary>
    public void Update(
        bool enableMockServer,
        bool enableApiTesting,
        bool enableAutoDocumentation,
        string defaultResponseFormat,
        int requestTimeoutSeconds)
    {
        EnableMockServer = enableMockServer;
        EnableApiTesting = enableApiTesting;
        EnableAutoDocumentation = enableAutoDocumentation;
        DefaultResponseFormat = defaultResponseFormat;
        RequestTimeoutSeconds = requestTimeoutSeconds;
    }

    public void SetDefaultEnvironment(long? environmentId) => DefaultEnvironmentId = environmentId;
}
