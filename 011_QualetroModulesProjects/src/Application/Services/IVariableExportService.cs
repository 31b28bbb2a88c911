/*
 * Declares serialization of a variable list to env or JSON text, with secrets optionally included.
 */
namespace Qualetro.Modules.Projects.Application.Services;

public interface IVariableExportService
{
    string ExportAsEnv(IReadOnlyList<ExportVariable> variables, bool includeSecrets);
    string ExportAsJson(IReadOnlyList<ExportVariable> variables, bool includeSecrets);
}
