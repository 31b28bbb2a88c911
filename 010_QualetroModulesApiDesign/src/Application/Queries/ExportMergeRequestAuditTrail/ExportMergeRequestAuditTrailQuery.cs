/*
 * Requests one specification's merge request audit trail within a project and organization, and
 * reuses AuditLogExportResult from the organization-wide audit log export.
 */
using Qualetro.Modules.ApiDesign.Application.Queries.ExportApiDesignAuditLog;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.ExportMergeRequestAuditTrail;

/// <summary>
/// Format defaults to csv, and both date bounds are optional.
/// </summary>
[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record ExportMergeRequestAuditTrailQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    string Format = "csv",
    DateTime? DateFrom = null,
    DateTime? DateTo = null) : IQuery<AuditLogExportResult>, IProjectScoped;
