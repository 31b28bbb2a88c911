/*
 * Records for a header policy's scope, given as a status code range or an exact code, and for its
 * linked headers with their sort order.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record HeaderPolicyScopeDto(
    Guid Id,
    string ScopeType,
    string? StatusCodeRange,
    int? ExactStatusCode);

public record HeaderPolicyHeaderDto(
    Guid Id,
    Guid HeaderComponentId,
    string HeaderComponentName,
    int SortOrder);
