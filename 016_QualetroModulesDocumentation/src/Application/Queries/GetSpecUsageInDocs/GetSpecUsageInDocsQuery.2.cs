using Qualetro.Modules.Documentation.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using RequirePermissionAttribute = Qualetro.Shared.Authorization.RequirePermissionAttribute;

namespace Qualetro.Modules.Documentation.Application.Queries.GetSpecUsageInDocs;

/// <summary>
/// Returns documentation versions that have an HTTP route block referencing
/// the given TestSpecCase. Used by the Specification Module to warn before deletion.
/// </summary>
[RequirePermission("docs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetSpecUsageInDocsQuery(
    Guid ProjectPublicId,
    Guid DocumentationPublicId,
    long OrganizationId,
    Guid SpecCasePublicId) : IQuery<SpecUsageInDocsResult>;
