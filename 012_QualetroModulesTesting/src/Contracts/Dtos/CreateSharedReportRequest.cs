namespace Qualetro.Modules.Testing.Contracts.Dtos;

/// <summary>
/// Cria ou atualiza o share link de um TestRun.
/// </summary>
public record CreateSharedReportRequest(
    /// <summary>
    /// Nível de acesso do share link.
    /// </summary>
    string AccessLevel,

    /// <summary>Horas até a expiração do link.</summary>
    int ExpiresInHours
);
