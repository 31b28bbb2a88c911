namespace Qualetro.Modules.Testing.Contracts.Dtos;

/// <summary>
/// Resultado de Seed.DryRun — plano de execução sem fazer chamadas HTTP.
/// </summary>
public record SeedDryRunResultDto(
    /// <summary>True se a definição é estruturalmente válida.</summary>
    bool IsValid,
    /// <summary>Lista de chamadas que seriam feitas, em ordem de execução.</summary>
    IReadOnlyList<SeedPlannedCallDto> PlannedCalls,
    /// <summary>Erros de validação impeditivos de execução.</summary>
    IReadOnlyList<string> Errors,
    /// <summary>Avisos que não impedem execução mas merecem atenção.</summary>
    IReadOnlyList<string> Warnings
);
