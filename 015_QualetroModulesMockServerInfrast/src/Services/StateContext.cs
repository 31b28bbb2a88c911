namespace Qualetro.Modules.MockServer.Infrastructure.Services;

/// <summary>
/// The stateful-mock values of one rule, read by {{state.key}} template variables.
/// </summary>
public record StateContext(long RuleId, IReadOnlyDictionary<string, string> Values);
