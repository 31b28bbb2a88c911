using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

/// <summary>
/// Interface do serviço de parsing e geração de OpenAPI
/// </summary>
public interface IOpenApiService
{
    /// <summary>
    /// Parse do conteúdo OpenAPI (JSON ou YAML)
    /// </summary>
    /// <param name="content">Conteúdo em string</param>
    /// <param name="format">Formato (JSON ou YAML)</param>
    /// <returns>Resultado do parsing</returns>
    Task<OpenApiParseResult> ParseAsync(string content, SpecificationFormat? format = null);

    /// <summary>
    /// Gera o documento OpenAPI a partir do conteúdo parseado
    /// </summary>
    /// <param name="content">Conteúdo original</param>
    /// <param name="currentFormat">Formato atual</param>
    /// <param name="outputFormat">Formato desejado</param>
    /// <returns>Documento gerado</returns>
    Task<string> GenerateAsync(
        string content,
        SpecificationFormat currentFormat,
        SpecificationFormat outputFormat);

    /// <summary>
    /// Valida um documento OpenAPI
    /// </summary>
    /// <param name="content">Conteúdo a validar</param>
    /// <param name="format">Formato do documento</param>
    /// <returns>Resultado da validação</returns>
    Task<OpenApiValidationResult> ValidateAsync(string content, SpecificationFormat? format = null);

    /// <summary>
    /// Detecta o formato do conteúdo (JSON ou YAML)
    /// </summary>
    /// <param name="content">Conteúdo</param>
    /// <returns>Formato detectado</returns>
    SpecificationFormat DetectFormat(string content);
}
