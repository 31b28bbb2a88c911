using Qualetro.Modules.Testing.Domain.Enums;

namespace Qualetro.Modules.Testing.Contracts.Dtos;

/// <summary>
/// Resultado retornado por Seed.Run — um item por step executado (auth, state ou iteration).
/// </summary>
public record SeedStepResultDto(
    int Order,
    SeedStepType Type,
    /// <summary>Se true, o step completou sem erro.</summary>
    bool Success,
    long ElapsedMilliseconds,
    /// <summary>Status HTTP retornado (null para error_handler steps).</summary>
    int? StatusCode,
    /// <summary>Mensagem de erro quando Success == false.</summary>
    string? Error,
    /// <summary>URL final após interpolação de variáveis.</summary>
    string? ResolvedUrl,
    /// <summary>Método HTTP após interpolação (ex: GET, POST).</summary>
    string? ResolvedMethod,
    /// <summary>Índice 0-based da iteração. Null para AuthSteps e StateSteps.</summary>
    int? IterationIndex,
    /// <summary>Variáveis capturadas por este step via Capture rules.</summary>
    IReadOnlyDictionary<string, string> CapturedVariables
);
