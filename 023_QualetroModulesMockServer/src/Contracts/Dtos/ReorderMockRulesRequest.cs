namespace Qualetro.Modules.MockServer.Contracts.Dtos;

/// <summary>
/// Request body for reordering mock rules. The client supplies the rule ids
/// in their new intended order.
/// </summary>
public record ReorderMockRulesRequest(IReadOnlyList<Guid> RuleIds);
