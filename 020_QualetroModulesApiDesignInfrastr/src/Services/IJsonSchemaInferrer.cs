namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

/// <summary>
/// Gera um JSON Schema a partir de um ou mais exemplos JSON.
/// </summary>
public interface IJsonSchemaInferrer
{
    /// <summary>
    /// Several examples can be passed at once to build one schema.
    /// </summary>
    string InferSchema(params string[] jsonExamples);
}
