using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.ExportApiDesignAuditLog;

/// <summary>
/// Exports the API Design module audit trail for an organization in the requested format.
/// </summary>
/// <param name="OrganizationId">The organization to export audit trail records for.</param>
/// <param name="Format">Export format, "csv" by default.</param>
/// <param name="DateFrom">Optional start date filter.</param>
/// <param name="DateTo">Optional end date filter.</param>
[RequirePermission("specs:read")]
public record ExportApiDesignAuditLogQuery(
    long OrganizationId,
    string Format = "csv",
    DateTime? DateFrom = null,
    DateTime? DateTo = null) : IQuery<AuditLogExportResult>;

/// <summary>
/// The result of an API Design audit trail export operation.
/// </summary>
/// <param name="Content">The exported file content as a byte array.</param>
/// <param name="ContentType">The MIME type of the content.</param>
/// <param name="FileName">Suggested filename for the downloaded file.</param>
public record AuditLogExportResult(
    byte[] Content,
    string ContentType,
    string FileName);
