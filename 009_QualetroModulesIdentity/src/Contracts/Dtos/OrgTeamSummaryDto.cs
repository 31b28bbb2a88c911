namespace Qualetro.Modules.Identity.Contracts.Dtos;

/// <summary>
/// Slim team summary.
/// </summary>
public record OrgTeamSummaryDto(
    long Id,
    Guid PublicId,
    string Name);
