namespace Qualetro.Modules.MockServer.Contracts.Dtos;

/// <summary>
/// Result of re-syncing one mock rule from its spec: the published version number it now follows.
/// </summary>
public record SyncMockRuleFromSpecResultDto(string? SyncedToVersionNumber);
