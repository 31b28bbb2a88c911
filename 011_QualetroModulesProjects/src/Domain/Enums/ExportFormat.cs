/*
 * Selects the text format for variable export: env file or JSON.
 */
namespace Qualetro.Modules.Projects.Domain.Enums;

public enum ExportFormat
{
    Env,
    Json
}
