using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Monitoring.Application.Commands.CreateMonitor;

/// <summary>
/// Needs monitoring:write and Editor role; unlike the other commands, the project comes straight
/// from ProjectPublicId through IProjectScoped, since no monitor exists yet.
/// </summary>
[RequirePermission("monitoring:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record CreateMonitorCommand(
  long OrganizationId,
  Guid ProjectPublicId,
  string Name,
  string TargetUrl,
  string HttpMethod,
  string? Headers,
  string? RequestBody,
  int IntervalSeconds,
  int TimeoutSeconds,
  bool IsEnabled,
  Guid? EnvironmentPublicId,
  Guid? EndpointPublicId,
  Guid? SpecVersionPublicId,
  int ExpectedStatusCode,
  string? Region,
  string SchemaValidationMode,
  long CreatorUserId) : ICommand<MonitorDto>, IProjectScoped;
