using DnsClient;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Identity.Contracts;

namespace Qualetro.Modules.Identity.Infrastructure.Services;

/// <summary>
/// DNS TXT verification for custom domains, backed by the DnsClient library.
/// The underlying LookupClient is thread-safe and lightweight.
/// </summary>
/// <remarks>
/// Resolver errors and missing records are benign — a domain is often verified before
/// its value has propagated — so they log as Information. Lookups that throw log as
/// Warning and report the domain as unverified.
/// </remarks>
public class DnsVerificationService : IDnsVerificationService
{
    private const string RecordPrefix = "qualetro-verify=";
    private const int MaxRetries = 3;
    private static readonly TimeSpan LookupTimeout = TimeSpan.FromSeconds(5);

    private readonly ILookupClient _lookupClient;
    private readonly ILogger<DnsVerificationService> _logger;

    public DnsVerificationService(ILogger<DnsVerificationService> logger, ILookupClient? lookupClient = null)
    {
        _logger = logger;
        // The program's lookup client (a configured name server) when it registers one. Caching is
        // turned off so that each check sees newly published records. ThrowDnsErrors =
        // false makes resolver errors show up as HasError instead of exceptions.
        _lookupClient = lookupClient ?? new LookupClient(new LookupClientOptions
        {
            Timeout = LookupTimeout,
            Retries = MaxRetries,
            UseCache = false,
            ThrowDnsErrors = false
        });
    }

    /// <summary>
    /// Removes outer whitespace, then any surrounding quotes. For example, "
    /// \"qualetro-verify=abc\" " becomes qualetro-verify=abc. Whitespace inside the quotes is kept.
    /// </summary>
    internal static string NormalizeTxtValue(string txt) => txt.Trim().Trim('"');

    public async Task<bool> VerifyTxtRecordAsync(string domain, string expectedToken, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(domain) || string.IsNullOrWhiteSpace(expectedToken))
        {
            return false;
        }

        // The comparison is exact and case-sensitive against the prefix plus the token, and it
        // accepts a match in any string of any TXT record.
        var expectedValue = RecordPrefix + expectedToken;

        try
        {
            var response = await _lookupClient
                .QueryAsync(domain, QueryType.TXT, cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            if (response.HasError)
            {
                _logger.LogInformation("DNS TXT lookup for {Domain} returned error: {Error}", domain, response.ErrorMessage);
                return false;
            }

            var txtRecords = response.Answers.TxtRecords().ToList();

            bool found = txtRecords
                .SelectMany(r => r.Text)
                .Select(NormalizeTxtValue)
                .Any(v => string.Equals(v, expectedValue, StringComparison.Ordinal));

            if (!found)
            {
                _logger.LogInformation("No matching TXT record for {Domain} (expected {Expected})", domain, expectedValue);
                return false;
            }

            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so that the general catch below does not report an aborted
            // lookup as an unverified domain.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "DNS TXT lookup for {Domain} failed", domain);
            return false;
        }
    }
}
