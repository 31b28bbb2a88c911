/*
 * Records carrying variable data, plus requests to create or update personal variables.
 */
namespace Qualetro.Modules.Projects.Contracts.Dtos;

public record RevealedOrgVariableDto(
    Guid Id,
    string Key,
    string Value);

public record PersonalVariableDto(
    Guid Id,
    string Key,
    string Value,
    bool IsSecret,
    string? Description);

public record CreatePersonalVariableRequest(
    string Key,
    string Value,
    bool IsSecret = false,
    string? Description = null);

/// <summary>
/// Update omits Key and, unlike create, requires IsSecret rather than defaulting it to false.
/// </summary>
public record UpdatePersonalVariableRequest(
    string Value,
    bool IsSecret,
    string? Description = null);
