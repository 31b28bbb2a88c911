using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Monitoring.Application.Commands.BulkCreateMonitors;

/// <summary>
/// Project access is checked through IProjectScoped with at least the Editor role. Defaults are
/// 300-second interval and 30-second timeout, and "warn" schema mode when the caller omits them.
/// </summary>
[RequireProjectAccess(TeamProjectRole.Editor)]
[RequirePermission("monitoring:write")]
public record BulkCreateMonitorsCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid? SpecVersionPublicId,
    Guid EnvironmentPublicId,
    IReadOnlyList<EndpointSelection> Endpoints,
    int DefaultIntervalSeconds = 300,
    int DefaultTimeoutSeconds = 30,
    string DefaultSchemaMode = "warn",
    long CreatorUserId = 0) : ICommand<BulkCreateMonitorsResponse>, IProjectScoped;
