using System.Text.Json.Nodes;

namespace Qualetro.Modules.Testing.Infrastructure.Services.Fixtures;

/// <summary>
/// Interface for applying trailing pipe transformers (e.g., | json, | trim) to JSON nodes.
/// </summary>
public interface IFixturePipeEngine
{
    /// <summary>
    /// Applies the specified pipe chain to a JSON node.
    /// </summary>
    /// <param name="input">The starting JsonNode.</param>
    /// <param name="pipeChain">Pipes separated by |, e.g. "trim | json".</param>
    JsonNode? Apply(JsonNode? input, string pipeChain);
}
