/*
 * Proposed settings for a new monitor, bundled with any warnings raised while working them out.
 */
namespace Qualetro.Modules.Monitoring.Application.Services;

public record MonitorDefaults(
    string Name,
    string TargetUrl,
    string HttpMethod,
    int ExpectedStatusCode,
    string SchemaValidationMode,
    int IntervalSeconds,
    int TimeoutSeconds,
    IReadOnlyList<string> Warnings);
