/*
 * Outcome of a smart-mock matching test for one field, with several nullable members.
 */
namespace Qualetro.Modules.MockServer.Contracts.Dtos;

public record TestSmartMockMatchingResultDto(
    string FieldName,
    string MatchSource,
    string? ConditionDetails,
    string? FakerType,
    string Category,
    string? GeneratedValue);
