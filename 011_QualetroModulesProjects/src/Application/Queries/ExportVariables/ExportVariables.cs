/*
 * Asks for one environment's variables to be exported in a chosen format. The export needs
 * organization membership and the Viewer role on the project.
 */
using Qualetro.Modules.Projects.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Projects.Application.Queries.ExportVariables;

[RequireOrgMembership]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record ExportVariablesQuery(
    Guid ProjectPublicId,
    Guid EnvironmentPublicId,
    ExportFormat Format,
    bool IncludeSecrets,
    long UserId
) : IQuery<ExportVariablesResult>, IProjectScoped;

/// <summary>
/// Holds the exported text along with the file name and content type that describe it.
/// </summary>
public record ExportVariablesResult(
    string Content,
    string FileName,
    string ContentType
);
