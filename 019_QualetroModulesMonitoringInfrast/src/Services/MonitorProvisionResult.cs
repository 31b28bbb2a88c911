using Qualetro.Modules.Monitoring.Domain.Entities;
using Monitor = Qualetro.Modules.Monitoring.Domain.Entities.Monitor;

namespace Qualetro.Modules.Monitoring.Infrastructure.Services;

/// <summary>
/// Provisioning sonucu — yeni oluşturulanlar, atlananlar (path-variable eksik
/// gibi nedenlerle), ve deprecated endpoint'ler için uyarılar.
/// </summary>
public sealed record MonitorProvisionResult(
    IReadOnlyList<Monitor> Created,
    int Skipped,
    IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// F10: <c>UpdateExistingSchemaMode = true</c> ile guncellenen (zaten var
    /// olan, SchemaMode null olan) monitor'ler. <see cref="Created"/>
    /// 'tan ayri bucket — eski komut muadili
    /// <c>UpdateExistingSchemaModeCount</c> degerini doldurmak icin.
    /// </summary>
    public IReadOnlyList<Monitor> Updated { get; init; } = Array.Empty<Monitor>();
}
