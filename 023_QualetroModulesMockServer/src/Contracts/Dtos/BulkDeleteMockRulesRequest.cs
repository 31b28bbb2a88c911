namespace Qualetro.Modules.MockServer.Contracts.Dtos;

/// <summary>
/// Request body for deleting several mock rules in one operation.
/// </summary>
public record BulkDeleteMockRulesRequest(IReadOnlyList<Guid> RuleIds);
