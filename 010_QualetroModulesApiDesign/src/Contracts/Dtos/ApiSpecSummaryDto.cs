/*
 * Record identifying a spec by both a long and a Guid, plus its published-version status.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record ApiSpecSummaryDto(
    long SpecId,
    Guid Id,
    string Name,
    bool HasPublishedVersion,
    string? LatestPublishedVersionNumber);
