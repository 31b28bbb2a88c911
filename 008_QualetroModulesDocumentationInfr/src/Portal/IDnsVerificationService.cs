/*
 * Contract for DNS checks on a custom domain: verifying it against an expected token, and testing
 * whether a DCV record with a given token is present.
 */
namespace Qualetro.Modules.Documentation.Infrastructure.Portal;

public interface IDnsVerificationService
{
    Task<DnsVerificationResult> VerifyDomainAsync(string domain, string expectedToken, CancellationToken ct = default);
    Task<bool> CheckDcvRecordAsync(string domain, string dcvToken, CancellationToken ct = default);
}
