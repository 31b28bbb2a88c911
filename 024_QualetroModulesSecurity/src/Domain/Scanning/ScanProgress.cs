namespace Qualetro.Modules.Security.Domain.Scanning;

/// <summary>
/// Progress snapshot reported to <see cref="ScanContext.Progress"/> as the scan advances.
/// </summary>
public sealed record ScanProgress(
    string ScannerId,
    int CompletedChecks,
    int TotalChecks,
    string? CurrentEndpointPath = null);
