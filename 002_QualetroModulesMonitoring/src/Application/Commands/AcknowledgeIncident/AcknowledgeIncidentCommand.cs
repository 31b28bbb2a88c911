using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Monitoring.Application.Commands.AcknowledgeIncident;

/// <summary>
/// Project access is resolved through the incident named by IncidentPublicId, requiring the
/// Editor role. Note may be null.
/// </summary>
[RequirePermission("monitoring:write")]
[RequireProjectAccessVia(ProjectScopedResource.Incident, "IncidentPublicId", TeamProjectRole.Editor)]
public record AcknowledgeIncidentCommand(
    long OrganizationId,
    Guid IncidentPublicId,
    long UserId,
    string? Note = null) : ICommand;
