/*
 * Record pairing a share token, access-level string and expiry time with exported test-run report
 * data.
 */
namespace Qualetro.Modules.Testing.Contracts.Dtos;

public record SharedReportViewDto(
    string ShareToken,
    string AccessLevel,
    DateTime ExpiresAt,
    TestRunExportDataDto Report);
