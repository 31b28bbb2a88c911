namespace Qualetro.Modules.Monitoring.Contracts.Dtos;

/// <summary>
/// Outcome of a bulk acknowledge or resolve: each failure is listed in Errors as "id: message",
/// and Failed equals Errors.Count.
/// </summary>
public record BulkIncidentResultDto(
    int Succeeded,
    int Failed,
    IReadOnlyList<string> Errors);
