using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.Security.Contracts.Dtos;
using Qualetro.Modules.Security.Domain.Enums;

namespace Qualetro.Modules.Security.Application.Commands.UpdateScanProfile;

/// <summary>
/// Command to update an existing ScanProfile.
/// </summary>
/// <param name="OrganizationId">The numeric organization ID.</param>
/// <param name="ProjectPublicId">Public Guid of the parent SecurityProject.</param>
/// <param name="ScanProfilePublicId">Public Guid of the ScanProfile to update.</param>
/// <param name="Name">Updated human-readable name.</param>
/// <param name="Description">Updated description.</param>
/// <param name="EnvironmentPublicId">Public Guid of the target ApiEnvironment.</param>
/// <param name="ApiSpecificationPublicId">Public Guid of the ApiSpecification being tested.</param>
/// <param name="ScannerSelection">Map of scanner category -> enabled flag.</param>
/// <param name="PersonaAssignments">Map of persona public Guid string -> list of role labels.</param>
/// <param name="ExcludedEndpointPublicIds">ApiEndpoint public Guids to exclude.</param>
/// <param name="MaxConcurrentRequests">Updated max concurrent requests.</param>
/// <param name="RequestDelayMs">Updated per-request delay in ms.</param>
/// <param name="RequestTimeBudgetSeconds">Updated total time budget in seconds.</param>
/// <param name="NotifyOnCritical">Updated notification toggle for critical findings.</param>
/// <param name="NotifyOnHigh">Updated notification toggle for high findings.</param>
/// <param name="IsEnabled">Updated enabled state.</param>
/// <param name="ScheduleCron">Updated cron string.</param>
/// <param name="EnableRateLimitProbe">Updated opt-in flag for rate-limit probe.</param>
/// <param name="MaxProbePayloadBytes">Updated cap for probe payload size.</param>
/// <param name="FuzzingIntensity">Updated fuzzing intensity level.</param>
/// <param name="ModifierUserId">Numeric ID of the updating user.</param>
[RequirePermission("security:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record UpdateScanProfileCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid ScanProfilePublicId,
    string Name,
    string? Description,
    Guid EnvironmentPublicId,
    Guid ApiSpecificationPublicId,
    IReadOnlyDictionary<string, bool> ScannerSelection,
    IReadOnlyDictionary<string, IReadOnlyList<string>> PersonaAssignments,
    IReadOnlyList<Guid> ExcludedEndpointPublicIds,
    int MaxConcurrentRequests,
    int RequestDelayMs,
    int RequestTimeBudgetSeconds,
    bool NotifyOnCritical,
    bool NotifyOnHigh,
    bool IsEnabled,
    string? ScheduleCron,
    bool EnableRateLimitProbe,
    int MaxProbePayloadBytes,
    FuzzingIntensity FuzzingIntensity,
    long ModifierUserId) : ICommand<ScanProfileDto>, IProjectScoped;
