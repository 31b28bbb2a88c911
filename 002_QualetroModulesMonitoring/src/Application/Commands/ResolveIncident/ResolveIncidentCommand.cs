/*
 * Command to resolve an incident identified by its public ID, carrying the acting user and an
 * optional, null-by-default note.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Monitoring.Application.Commands.ResolveIncident;

[RequirePermission("monitoring:write")]
[RequireProjectAccessVia(ProjectScopedResource.Incident, "IncidentPublicId")]
public record ResolveIncidentCommand(
    long OrganizationId,
    Guid IncidentPublicId,
    long UserId,
    string? Note = null) : ICommand;
