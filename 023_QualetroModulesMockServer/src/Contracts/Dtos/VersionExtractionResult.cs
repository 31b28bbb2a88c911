/*
 * Pairs an optional version string with a cleaned path and an optional cleaned query.
 */
namespace Qualetro.Modules.MockServer.Contracts.Dtos;

public record VersionExtractionResult(
    string? Version,
    string CleanedPath,
    string? CleanedQuery);
