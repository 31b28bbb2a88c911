/*
 * Declares parsing env or JSON text into variables, plus a check that returns strings for
 * variables judged secret.
 */
namespace Qualetro.Modules.Projects.Application.Services;

public interface IVariableImportService
{
    IReadOnlyList<ParsedVariable> ParseEnv(string content);
    IReadOnlyList<ParsedVariable> ParseJson(string content);
    IReadOnlyList<string> DetectSecrets(IReadOnlyList<ParsedVariable> variables);
}
