namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

/// <summary>
/// Cross-module read model for the spec-to-project mapping, so consumer
/// modules can answer "which project owns spec X?" without reaching into
/// ApiDesign's entities.
/// </summary>
public record SpecProjectMappingDto(
    long   SpecId,
    Guid   SpecPublicId,
    string SpecName,
    long   ProjectId,
    Guid   ProjectPublicId,
    string ProjectName,
    string ProjectSlug = "",
    long? ProjectCreatedBy = null,
    DateTime? LastModifiedAt = null);
