/*
 * Carries one header policy with its full scope and header lists; RowVersion defaults to null when
 * omitted.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record HeaderPolicyDetailDto(
    Guid Id,
    string Name,
    string? Description,
    int Priority,
    bool IsEnabled,
    List<HeaderPolicyScopeDto> Scopes,
    List<HeaderPolicyHeaderDto> Headers,
    DateTime CreatedAt,
    DateTime? ModifiedAt,
    string? RowVersion = null);
