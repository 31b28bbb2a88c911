using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

/// <summary>
/// Monta o documento OpenAPI a partir do estado atual da ApiSpec e seus artefatos do módulo.
/// </summary>
public interface IOpenApiDocumentBuilder
{
    /// <summary>
    /// Monta o documento a partir do estado atual da spec e seus artefatos.
    /// </summary>
    /// <param name="apiSpecificationId">Id interno da spec.</param>
    /// <param name="outputFormat">Formato desejado.</param>
    /// <param name="cancellationToken">Token.</param>
    /// <returns>Documento OpenAPI no formato desejado.</returns>
    Task<string> BuildDocumentAsync(
        long apiSpecificationId,
        SpecificationFormat outputFormat,
        CancellationToken cancellationToken);

    /// <summary>
    /// Monta o documento OpenAPI de uma versão específica da spec.
    /// </summary>
    /// <param name="apiSpecificationId">Id interno da spec.</param>
    /// <param name="specVersionId">Id interno da versão alvo.</param>
    /// <param name="outputFormat">Formato desejado.</param>
    /// <param name="cancellationToken">Token.</param>
    Task<string> BuildDocumentForVersionAsync(
        long apiSpecificationId,
        long specVersionId,
        SpecificationFormat outputFormat,
        CancellationToken cancellationToken);

    /// <summary>
    /// Monta o snapshot OpenAPI associado à publicação de uma versão.
    /// </summary>
    /// <param name="apiSpecificationId">Id interno da spec.</param>
    /// <param name="specVersionId">Id interno da versão.</param>
    /// <param name="rawContent">Conteúdo raw da spec.</param>
    /// <param name="rawContentFormat">Formato do conteúdo raw.</param>
    /// <param name="cancellationToken">Token.</param>
    /// <returns>Snapshot OpenAPI gerado para a publicação.</returns>
    Task<string> BuildPublishSnapshotAsync(
        long apiSpecificationId,
        long specVersionId,
        string rawContent,
        SpecificationFormat rawContentFormat,
        CancellationToken cancellationToken);
}
