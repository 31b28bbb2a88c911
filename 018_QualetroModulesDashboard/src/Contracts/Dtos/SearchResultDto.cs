/*
 * Defines an immutable record describing a single search hit.
 */
namespace Qualetro.Modules.Dashboard.Contracts.Dtos;

/// <summary>
/// Tags is non-nullable, unlike the optional string and Guid members.
/// </summary>
public record SearchResultDto(
    Guid Id,
    SearchEntityType Type,
    string Title,
    string Subtitle,
    string? Description,
    string? MatchedField,
    Guid? ProjectId,
    string? ProjectName,
    Guid? SpecId,
    string? HttpMethod,
    string[] Tags
);
