using System.Text;
using System.Text.Json;
using Qualetro.Modules.Projects.Application.Services;

namespace Qualetro.Modules.Projects.Infrastructure.Services;

/// <summary>
/// Writes variables as .env lines or as a JSON array. Without includeSecrets a secret's value is
/// left out (empty in .env, null in JSON); its key and secret flag stay. The output is what
/// <see cref="VariableImportService"/> reads back.
/// </summary>
public class VariableExportService : IVariableExportService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public string ExportAsEnv(IReadOnlyList<ExportVariable> variables, bool includeSecrets)
    {
        var sb = new StringBuilder();
        foreach (var v in variables)
        {
            // A description goes on the comment line right above its key.
            if (!string.IsNullOrWhiteSpace(v.Description))
            {
                foreach (var line in v.Description.Split('\n'))
                    sb.Append("# ").Append(line.TrimEnd('\r')).Append('\n');
            }

            var value = v.IsSecret && !includeSecrets ? null : v.Value;
            sb.Append(v.Key).Append('=').Append(QuoteEnvValue(value)).Append('\n');
        }
        return sb.ToString();
    }

    public string ExportAsJson(IReadOnlyList<ExportVariable> variables, bool includeSecrets)
    {
        var items = variables.Select(v => new
        {
            key = v.Key,
            value = v.IsSecret && !includeSecrets ? null : v.Value,
            isSecret = v.IsSecret,
            description = v.Description
        });
        return JsonSerializer.Serialize(items, JsonOptions);
    }

    /// <summary>
    /// Plain values are written as they are; a value with spaces, quotes, '#', '=' or line breaks is
    /// double-quoted with backslash escapes.
    /// </summary>
    private static string QuoteEnvValue(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return string.Empty;

        var needsQuotes = value.Any(c => char.IsWhiteSpace(c) || c is '"' or '\'' or '#' or '\\' or '=' or '`' or '$');
        if (!needsQuotes)
            return value;

        var escaped = value
            .Replace("\\", "\\\\")
            .Replace("\"", "\\\"")
            .Replace("\r", "\\r")
            .Replace("\n", "\\n")
            .Replace("\t", "\\t");
        return "\"" + escaped + "\"";
    }
}
