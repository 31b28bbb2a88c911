using MediatR;
using Qualetro.Modules.Security.Contracts.Dtos;
using Qualetro.Modules.Security.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Security.Application.Commands.CreateScanProfile;

/// <summary>
/// Creates a new ScanProfile for a project. Requires security:write permission and at least
/// Editor access to the project.
/// </summary>
[RequirePermission("security:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record CreateScanProfileCommand(
    // Required by pipeline behaviors (tenant isolation + IProjectScoped filter)
    long OrganizationId,
    Guid ProjectPublicId,
    // Command payload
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
    bool EnableRateLimitProbe,
    int MaxProbePayloadBytes,
    FuzzingIntensity FuzzingIntensity,
    long CreatorUserId
) : ICommand<ScanProfileDto>, IProjectScoped;
