/*
 * Immutable record holding one project's dependency discovery run: its timing and how many
 * suggestions were found, added, updated or skipped.
 */
namespace Qualetro.Modules.ServiceCatalog.Contracts.Dtos;

public sealed record DependencyDiscoveryRunDto(
    Guid RunPublicId,
    Guid ProjectPublicId,
    string RunType,
    DateTimeOffset StartedAt,
    DateTimeOffset? CompletedAt,
    int SuggestionsFound,
    int Added,
    int Updated,
    int SkippedRejected,
    int SkippedActive);
