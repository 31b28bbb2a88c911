namespace Qualetro.Modules.Testing.Contracts.Dtos;

/// <summary>Returned after a batch schema-drift check operation.</summary>
public record BatchSchemaDriftResultDto(
    int TotalChecked,
    int WithDrift,
    int WithoutDrift,
    int Errors,
    IReadOnlyList<BatchSchemaDriftItemDto> Items);
