using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Monitoring.Application.Commands.BulkResolveIncidents;

/// <summary>
/// One round-trip that resolves many incidents of
/// <paramref name="OrganizationId"/> at once.
/// </summary>
[RequirePermission("monitoring:write")]
public record BulkResolveIncidentsCommand(
    long OrganizationId,
    IReadOnlyList<Guid> IncidentIds,
    long UserId,
    string? Note = null)
    : ICommand<BulkIncidentResultDto>;
