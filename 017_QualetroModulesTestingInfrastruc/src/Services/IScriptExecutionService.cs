namespace Qualetro.Modules.Testing.Infrastructure.Services;

/// <summary>
/// Sandboxed JS engine for Test Case pre/post scripts.
/// Replaces the regex matcher inside AssertionEvaluationService.EvaluateScript.
///
/// Pre-request scripts may MUTATE runtimeVariables; that's the whole
/// point (chaining "const token = pm.environment.get('access_token')" style).
/// </summary>
public interface IScriptExecutionService
{
    /// <summary>
    /// Returns a result object rather than throwing on script errors.
    /// </summary>
    ScriptExecutionResult ExecutePreRequestScript(
        string script,
        PreRequestScriptContext context);

    ScriptExecutionResult ExecutePostResponseScript(
        string script,
        PostResponseScriptContext context);
}
