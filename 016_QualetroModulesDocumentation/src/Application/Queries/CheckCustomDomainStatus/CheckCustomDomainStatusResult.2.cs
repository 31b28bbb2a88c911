/*
 * Reports a custom domain's current state: its status, DNS verification token and error, SSL-start
 * and activation times, and the DCV record host, value and detection flag, all of which except the
 * domain and status may be null.
 */
namespace Qualetro.Modules.Documentation.Application.Queries.CheckCustomDomainStatus;

public record CheckCustomDomainStatusResult(
    string CustomDomain,
    string Status,
    string? DnsVerificationToken,
    string? DnsVerificationError,
    DateTime? SslProvisioningStartedAt,
    DateTime? CustomDomainActivatedAt,
    string? DcvRecordHost,
    string? DcvRecordValue,
    bool? DcvRecordDetected
);
