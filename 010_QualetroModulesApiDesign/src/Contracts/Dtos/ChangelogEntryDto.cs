/*
 * Immutable record describing one changelog entry; the migration hint and affected entity may be
 * null.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record ChangelogEntryDto(
    string Title,
    string Description,
    string Category,
    string Classification,
    string? MigrationHint,
    string? AffectedEntity,
    string RuleId);
