namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

/// <summary>
/// Cross-module read model for a single <c>(SpecId, Locale)</c>
/// localization cache row, so consumer modules can answer "what's the
/// translated copy of this spec into locale X?" without reaching into
/// ApiDesign's entities.
/// </summary>
public record SpecTranslationDto(
    Guid     Id,
    long     SpecId,
    string   Locale,
    string   SourceLocale,
    string   TranslatedContentJson,
    int      ItemCount,
    DateTimeOffset TranslatedAt);
