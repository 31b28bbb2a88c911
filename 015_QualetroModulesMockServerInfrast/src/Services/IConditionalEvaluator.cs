using System.Text.Json;

namespace Qualetro.Modules.MockServer.Infrastructure.Services;

/// <summary>
/// Turns a rule's conditional JSON plus the incoming request into a response override; a null
/// result means the default response applies.
/// </summary>
public interface IConditionalEvaluator
{
    /// <summary>
    /// Evaluates the conditional rules in the given JSON and returns the matched response.
    /// Returns null if no conditional rules apply (caller should use default response).
    /// </summary>
    ConditionalResponse Evaluate(string conditionalJson, RequestContext context);
}
