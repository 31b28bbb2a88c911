/*
 * Records shaping environment variables: a read form, a bulk set request wrapping a list of items,
 * and a reveal form of Id, Key and Value.
 */
namespace Qualetro.Modules.Projects.Contracts.Dtos;

public record EnvironmentVariableDto(
    Guid Id,
    string Key,
    string Value,
    bool IsSecret,
    string? Description);

public record SetEnvironmentVariablesRequest(IReadOnlyList<SetVariableItem> Variables);

/// <summary>
/// When omitted, an item is not secret and has no description.
/// </summary>
public record SetVariableItem(string Key, string Value, bool IsSecret = false, string? Description = null);

public record RevealedVariableDto(Guid Id, string Key, string Value);
