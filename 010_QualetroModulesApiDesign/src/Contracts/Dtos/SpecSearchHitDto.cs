/*
 * Immutable search hit naming a spec by id, name, version and optional description.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record SpecSearchHitDto(
    Guid Id,
    string Name,
    string Version,
    string? Description);
