/*
 * Summary form of a header policy that reports scopes and headers as counts, not lists.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record HeaderPolicyDto(
    Guid Id,
    string Name,
    string? Description,
    int Priority,
    bool IsEnabled,
    int ScopeCount,
    int HeaderCount,
    DateTime CreatedAt,
    DateTime? ModifiedAt,
    string? RowVersion = null);
