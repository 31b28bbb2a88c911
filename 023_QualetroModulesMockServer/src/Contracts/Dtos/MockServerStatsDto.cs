/*
 * Bundles rule, log and coverage statistics into one immutable record.
 */
namespace Qualetro.Modules.MockServer.Contracts.Dtos;

public record MockServerStatsDto(
    MockRuleStatsDto Rules,
    MockLogStatsDto Logs,
    MockCoverageStatsDto Coverage);
