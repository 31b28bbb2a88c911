using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

/// <summary>
/// Encontra, entre os schemas candidatos, o mais similar a um schema inline.
/// </summary>
public interface ISchemaMatchingService
{
    /// <summary>
    /// Similarity is a fraction; with the default 0.85, a candidate scoring 0.84 is not accepted.
    /// </summary>
    SchemaMatchResult FindBestMatch(
        string inlineSchemaJson,
        IReadOnlyList<Schema> candidateSchemas,
        double minimumSimilarity = 0.85);
}
