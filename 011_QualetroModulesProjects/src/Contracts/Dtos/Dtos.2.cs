/*
 * Records shaping org variables: a read form with an Id, a create request with optional secret
 * flag and description, and an update request with no Key.
 */
namespace Qualetro.Modules.Projects.Contracts.Dtos;

public record OrgVariableDto(
    Guid Id,
    string Key,
    string Value,
    bool IsSecret,
    string? Description);

public record CreateOrgVariableRequest(
    string Key,
    string Value,
    bool IsSecret = false,
    string? Description = null);

public record UpdateOrgVariableRequest(
    string Value,
    bool IsSecret,
    string? Description = null);
