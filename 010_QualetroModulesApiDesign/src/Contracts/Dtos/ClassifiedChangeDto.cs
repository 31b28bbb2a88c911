/*
 * Carries one classified change entirely as strings, including its rule identifier and migration
 * hint.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record ClassifiedChangeDto(
    string Classification,
    string RuleId,
    string Target,
    string Description,
    string AffectedEntity,
    string MigrationHint);
