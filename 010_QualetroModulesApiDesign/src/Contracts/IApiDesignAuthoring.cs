using Qualetro.Modules.ApiDesign.Contracts.Dtos;

namespace Qualetro.Modules.ApiDesign.Contracts;

public interface IApiDesignAuthoring
{
    // Endpoint write operations
    Task<bool> UpdateEndpointDescriptionAsync(long endpointId, string description, long userId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Null arguments mean the field is not being set; only the non-null values are meant to
    /// change.
    /// </summary>
    Task<bool> UpdateEndpointAsync(long endpointId, string? method, string? path, string? summary, string? description, long organizationId, long userId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns null when creation does not happen, and the new endpoint's public id otherwise.
    /// </summary>
    Task<Guid?> CreateEndpointAsync(Guid specPublicId, string method, string path, string summary, string? description, long organizationId, long userId, CancellationToken cancellationToken = default);

    // Schema write operations
    Task<Guid?> CreateSchemaAsync(Guid specPublicId, string name, string jsonSchema, string? description, long organizationId, long userId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Null arguments mean the field is not being set, as in UpdateEndpointAsync.
    /// </summary>
    Task<bool> UpdateSchemaAsync(long schemaId, string? name, string? schemaType, string? description, long organizationId, long userId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The bool result reports whether the delete was applied. RestoreEndpointAsync and
    /// RestoreSchemaAsync take the same ids and undo it.
    /// </summary>
    Task<bool> DeleteEndpointAsync(long endpointId, long organizationId, long userId, CancellationToken cancellationToken = default);
    Task<bool> DeleteSchemaAsync(long schemaId, long organizationId, long userId, CancellationToken cancellationToken = default);

    // Restore operations
    Task<bool> RestoreEndpointAsync(long endpointId, long organizationId, long userId, CancellationToken cancellationToken = default);
    Task<bool> RestoreSchemaAsync(long schemaId, long organizationId, long userId, CancellationToken cancellationToken = default);

    // Description writing
    Task<bool> UpdateSchemaDescriptionAsync(long schemaId, string description, long userId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The property is addressed by name inside the schema, not by id.
    /// </summary>
    Task<bool> UpdatePropertyDescriptionAsync(long schemaId, string propertyName, string description, long userId, CancellationToken cancellationToken = default);
    Task<bool> UpdatePropertyExampleAsync(long schemaId, string propertyName, string example, long userId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Maps property names to example values so that many examples are set in one call.
    /// </summary>
    Task<bool> UpdateSchemaExamplesAsync(long schemaId, Dictionary<string, string> propertyExamples, long userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates a new API specification from AI-generated content.
    /// </summary>
    Task<CreatedSpecFromAiDto> CreateSpecFromGeneratedContentAsync(
        long organizationId,
        Guid projectPublicId,
        long userId,
        string generatedSpecJson,
        CancellationToken cancellationToken = default);

    // Translation operations

    /// <summary>
    /// Persist a machine-translation result for a spec+locale pair.
    /// Replaces any existing translation for the same spec+locale.
    /// </summary>
    Task SaveSpecTranslationAsync(long specId, string locale, string sourceLocale, string translatedContentJson, int itemCount, long userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns all cached translations for a spec.
    /// </summary>
    Task<IReadOnlyList<SpecTranslationDto>> GetSpecTranslationsAsync(long specId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the translation for a specific spec+locale, or null if not yet translated.
    /// </summary>
    Task<SpecTranslationDto?> GetSpecTranslationAsync(long specId, string locale, CancellationToken cancellationToken = default);
}
