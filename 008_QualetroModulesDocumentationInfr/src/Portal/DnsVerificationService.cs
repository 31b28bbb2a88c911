using DnsClient;
using DnsClient.Protocol;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Qualetro.Modules.Documentation.Infrastructure.Portal;

public record DnsVerificationResult(
    bool CnameValid,
    bool TxtValid,
    string? CnameTarget,
    string? TxtValue,
    string? ErrorMessage)
{
    /// <summary>
    /// A domain counts as verified only when both the alias and the ownership token check out;
    /// either alone is not enough.
    /// </summary>
    public bool IsFullyVerified => CnameValid && TxtValid;
}

public record FrontDoorDomainResult(string? ValidationToken, string DomainValidationState);

public record FrontDoorDomainState(string DomainValidationState, string DeploymentStatus);

public record DomainProvisioningResult(
    bool Initiated,
    string? ErrorMessage,
    string? DcvValidationToken = null);

/// <summary>
/// Verifies domain DNS configuration via DNS resolution.
/// </summary>
public class DnsVerificationService : IDnsVerificationService
{
    private const string TxtRecordPrefix = "_qualetro-verify.";
    private const string TxtValuePrefix = "qualetro-verify=";

    private readonly ILookupClient _lookupClient;
    private readonly ILogger<DnsVerificationService> _logger;
    private readonly string _cnameTarget;

    public DnsVerificationService(
        ILookupClient lookupClient,
        ILogger<DnsVerificationService> logger,
        IOptions<AzureFrontDoorOptions> frontDoorOptions)
    {
        _lookupClient = lookupClient;
        _logger = logger;
        _cnameTarget = frontDoorOptions.Value.CnameTarget;
    }

    /// <summary>
    /// Joins TXT character-string parts into a single logical value and trims
    /// surrounding whitespace and DNS-protocol quote characters.
    ///
    /// DNS splits any TXT record whose total length exceeds 255 chars into
    /// 255-char-max parts per line; reading <c>record.Text.First()</c> alone
    /// silently truncates longer values. Quote trimming handles registrars
    /// that wrap TXT values in literal <c>"..."</c> chars despite the
    /// RFC 4408 advice against it.
    /// </summary>
    internal static string NormalizeTxtValue(IEnumerable<string> txtParts)
        => string.Join("", txtParts).Trim().Trim('"');

    public async Task<DnsVerificationResult> VerifyDomainAsync(string domain, string expectedToken, CancellationToken ct = default)
    {
        string? cnameTarget = null;
        string? txtValue = null;
        bool cnameValid = false;
        bool txtValid = false;

        try
        {
            // Verify CNAME record
            var cnameResult = await _lookupClient.QueryAsync(domain, QueryType.CNAME, cancellationToken: ct);
            // Only the first CNAME answer is checked; any further answers are ignored.
            var cnameRecord = cnameResult.Answers.CnameRecords().FirstOrDefault();

            if (cnameRecord is not null)
            {
                // DNS names come back fully qualified with a trailing dot, e.g.
                // "portal.example.net." → "portal.example.net", which is needed before comparing
                // with the configured target.
                cnameTarget = cnameRecord.CanonicalName.Value.TrimEnd('.');
                cnameValid = cnameTarget.Equals(_cnameTarget, StringComparison.OrdinalIgnoreCase);
            }

            // Verify TXT record
            var txtHost = $"{TxtRecordPrefix}{domain}";
            var txtResult = await _lookupClient.QueryAsync(txtHost, QueryType.TXT, cancellationToken: ct);
            var txtRecords = txtResult.Answers.TxtRecords().ToList();

            var expectedTxtValue = $"{TxtValuePrefix}{expectedToken}";

            foreach (var record in txtRecords)
            {
                var txt = NormalizeTxtValue(record.Text);
                // Token matching is ordinal and case-sensitive, unlike the CNAME comparison,
                // because the token value must match exactly.
                if (txt.Equals(expectedTxtValue, StringComparison.Ordinal))
                {
                    txtValue = txt;
                    txtValid = true;
                    break;
                }

                // Store the value anyway for error reporting if no match
                txtValue ??= txt;
            }

            // Build error message if verification fails
            string? errorMessage = null;
            // The error message is null exactly when both checks pass, so callers can use it as
            // the failure signal.
            if (!cnameValid || !txtValid)
            {
                var errors = new List<string>();

                if (!cnameValid)
                {
                    errors.Add(cnameTarget is null
                        ? $"CNAME record not found for {domain}. Expected CNAME pointing to {_cnameTarget}"
                        : $"CNAME record points to '{cnameTarget}' instead of '{_cnameTarget}'");
                }

                if (!txtValid)
                {
                    errors.Add(txtValue is null
                        ? $"TXT record not found at {txtHost}. Expected value: {expectedTxtValue}"
                        : $"TXT record value '{txtValue}' does not match expected '{expectedTxtValue}'");
                }

                errorMessage = string.Join(". ", errors);
            }

            _logger.LogInformation(
                "DNS verification for {Domain}: CNAME={CnameValid} (target={CnameTarget}), TXT={TxtValid}",
                domain, cnameValid, cnameTarget, txtValid);

            return new DnsVerificationResult(cnameValid, txtValid, cnameTarget, txtValue, errorMessage);
        }
        catch (DnsResponseException dnsEx)
        {
            // Resolution failures are returned as an unverified result rather than thrown, so a
            // polling caller can simply try again later.
            _logger.LogWarning(dnsEx, "DNS resolution failed for domain {Domain}", domain);
            return new DnsVerificationResult(
                false, false, null, null,
                $"DNS resolution failed: {dnsEx.Message}");
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so that the general catch below does not turn it into a
            // verification failure.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error during DNS verification for {Domain}", domain);
            return new DnsVerificationResult(
                false, false, null, null,
                $"DNS verification error: {ex.Message}");
        }
    }

    /// <summary>
    /// Checks whether the <c>_dnsauth.&lt;domain&gt;</c> TXT record contains
    /// the expected DCV token. Returns false (without throwing) if the record
    /// doesn't exist or the lookup fails — callers should treat that as
    /// "not yet ready" and retry on the next poll.
    /// </summary>
    public async Task<bool> CheckDcvRecordAsync(string domain, string dcvToken, CancellationToken ct = default)
    {
        // An empty token could match an empty TXT record, so it is rejected before any lookup.
        if (string.IsNullOrEmpty(dcvToken)) return false;
        try
        {
            var dcvHost = "_dnsauth." + domain;
            var result = await _lookupClient.QueryAsync(dcvHost, QueryType.TXT, cancellationToken: ct);
            // True if any TXT record at the host matches; other records on the same name are
            // allowed.
            return result.Answers.TxtRecords().Any(txt =>
                NormalizeTxtValue(txt.Text).Equals(dcvToken, StringComparison.Ordinal));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Logged only at debug level because a missing record is the normal state until the
            // customer adds it.
            _logger.LogDebug(ex, "DCV record lookup failed for {Domain}", domain);
            return false;
        }
    }
}
