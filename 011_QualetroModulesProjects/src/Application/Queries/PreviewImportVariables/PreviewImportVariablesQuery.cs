using Qualetro.Modules.Projects.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Projects.Application.Queries.PreviewImportVariables;

/// <summary>
/// Query to preview importing variables from content.
/// Returns parsed variables with secret detection results.
/// </summary>
[RequirePermission("projects:write")]
public record PreviewImportVariablesQuery(
    string Content,
    ExportFormat Format
) : IQuery<ImportPreviewResult>;

/// <summary>
/// Result of import preview operation.
/// </summary>
public record ImportPreviewResult(
    IReadOnlyList<ImportPreviewVariable> Variables,
    IReadOnlyList<string> DetectedSecretKeys
);

/// <summary>
/// Single variable from import preview with detected type.
/// </summary>
public record ImportPreviewVariable(
    string Key,
    string? Value,
    bool IsSecret,
    string? Description
);
