/*
 * Requests acknowledgement of every incident listed in IncidentIds, with one optional Note, under
 * monitoring:write permission, and returns a BulkIncidentResultDto.
 */
using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Monitoring.Application.Commands.BulkAcknowledgeIncidents;

[RequirePermission("monitoring:write")]
public record BulkAcknowledgeIncidentsCommand(
    long OrganizationId,
    IReadOnlyList<Guid> IncidentIds,
    long UserId,
    string? Note = null) : ICommand<BulkIncidentResultDto>;
