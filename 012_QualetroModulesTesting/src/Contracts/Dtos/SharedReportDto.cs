namespace Qualetro.Modules.Testing.Contracts.Dtos;

/// <summary>
/// Informações de compartilhamento de um TestRun. Retornado pelos endpoints de share link.
/// </summary>
public record SharedReportDto(
    Guid Id,
    Guid TestRunId,
    string ShareToken,
    /// <summary>URL pública completa para acessar o relatório compartilhado.</summary>
    string ShareUrl,
    DateTime ExpiresAt,
    string AccessLevel,
    DateTime CreatedAt
);
