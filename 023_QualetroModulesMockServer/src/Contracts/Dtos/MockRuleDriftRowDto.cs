/*
 * Immutable row pairing a rule's pinned and latest published version numbers with its list of
 * changes.
 */
namespace Qualetro.Modules.MockServer.Contracts.Dtos;

public record MockRuleDriftRowDto(
    Guid RulePublicId,
    string Name,
    string PinnedVersionNumber,
    string LatestPublishedVersionNumber,
    IReadOnlyList<MockRuleDriftChange> Changes);
