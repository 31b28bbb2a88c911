using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

/// <summary>
/// Converte documentos OpenAPI da versão 3.0.x para 3.1.0.
/// Documentos já em 3.1 são retornados sem alteração.
/// </summary>
public interface IOpenApiVersionConverter
{
    /// <summary>
    /// Converte o conteúdo de "openapi: 3.0.x" para "openapi: 3.1.0" preservando o formato
    /// (JSON ou YAML). Documentos 3.1 são retornados inalterados.
    /// </summary>
    string ConvertFrom30To31(string content, SpecificationFormat format);
}
