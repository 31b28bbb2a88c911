namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

/// <summary>
/// Response from AI-assisted creation of a new API spec.
/// </summary>
public record CreatedSpecFromAiDto(
    Guid SpecPublicId,
    string SpecName,
    string VersionNumber,
    int EndpointsCreated,
    int SchemasCreated,
    int SecuritySchemesCreated);
