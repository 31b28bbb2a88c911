using Qualetro.Modules.Testing.Domain.Enums;

namespace Qualetro.Modules.Testing.Contracts.Dtos;

/// <summary>
/// Representa uma chamada HTTP no plano de execução do DryRun.
/// </summary>
public record SeedPlannedCallDto(
    /// <summary>Ordem de execução (1-based).</summary>
    int Order,
    SeedStepType Type,
    string Method,
    /// <summary>URL após interpolação de variáveis.</summary>
    string ResolvedUrl,
    /// <summary>Índice 0-based da iteração. Null para AuthSteps e StateSteps.</summary>
    int? IterationIndex,
    /// <summary>Descrição do step ou observação útil.</summary>
    string? Note
);
