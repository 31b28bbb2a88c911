using DnsClient;
using Microsoft.Extensions.Logging;

namespace Qualetro.Shared.Email;

/// <summary>
/// Validates that an email address points at a real, deliverable domain by looking
/// for an MX record (falling back to A/AAAA per RFC 5321) for its domain part.
/// </summary>
/// <remarks>
/// It only inspects an email <em>string</em>; it is invoked once an address passes
/// the cheap local structure checks.
/// <para>
/// <b>Abuse mitigation.</b> Without this domain check, anyone could submit an address
/// at a non-existent domain and have the mail server emit a bounce/NDR at a third
/// party. Verifying MX before accepting keeps bogus-domain addresses out of downstream
/// mail flow.
/// </para>
/// <para>
/// <b>Fail-open on DNS trouble.</b> A transient resolver failure, timeout, or a
/// domain briefly missing from a public DNS server does not reject the address — a
/// wrong rejection on a live signup is worse than an occasional unverified address.
/// Only a confirmed NXDOMAIN (the definitive "this domain does not exist") or a
/// confirmed no-MX-and-no-A/AAAA result rejects. MX lookups are cached by
/// <c>DnsClient</c> (<c>UseCache</c>), so repeated validations of the same domain do
/// not re-query the network.
/// </para>
/// </remarks>
public class EmailDeliverabilityValidator : IEmailDeliverabilityValidator
{
    /// <summary>Per-attempt resolver timeout — bounded so signup is never held up.</summary>
    private static readonly TimeSpan LookupTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Built once per validator instance, so the DnsClient response cache lives only as long as
    /// this object; a short-lived registration re-queries the network each time.
    /// </summary>
    private readonly ILookupClient _lookupClient;
    private readonly ILogger<EmailDeliverabilityValidator> _logger;

    public EmailDeliverabilityValidator(ILogger<EmailDeliverabilityValidator> logger)
    {
        _logger = logger;

        var options = new LookupClientOptions
        {
            Timeout = LookupTimeout,
            Retries = 2,
            UseCache = true,
            // Do not throw on NXDOMAIN/SERVFAIL — those are answers we inspect
            // via response codes and answer sections below, not exceptions.
            ThrowDnsErrors = false,
        };

        // Retries = 2 means up to three attempts of five seconds each, so one lookup can take
        // roughly fifteen seconds before the catch path fails open.
        _lookupClient = new LookupClient(options);
    }

    /// <summary>
    /// <inheritdoc cref="IEmailDeliverabilityValidator.HasDeliverableDomainAsync"/>
    /// </summary>
    public async Task<bool> HasDeliverableDomainAsync(string email, CancellationToken cancellationToken = default)
    {
        // Malformed input such as "user@" or "@host" yields null here and is rejected without any
        // DNS traffic.
        var domain = ExtractDomain(email);
        if (domain is null)
        {
            return false;
        }

        // A definitive negative rejects; an unresolvable answer (transient error)
        // and a confirmed positive both allow.
        var deliverable = await ResolveDomainDeliverableAsync(domain, cancellationToken).ConfigureAwait(false);
        // Null (undetermined) maps to true, so only a definitive negative ever returns false for
        // an address that has a domain.
        return deliverable ?? true;
    }

    /// <summary>
    /// MX/A/AAAA existence check against the resolver. <c>true</c> when MX (or, failing
    /// that, A/AAAA) records exist; <c>false</c> on a definitive negative (NXDOMAIN, or a
    /// successful lookup that returned no MX/A/AAAA); <c>null</c> when the result cannot
    /// be determined (resolver error or transient failure) — the caller fails open on
    /// <c>null</c>.
    /// </summary>
    /// <remarks>
    /// Overridable so tests can exercise <see cref="HasDeliverableDomainAsync"/>
    /// without real network I/O.
    /// </remarks>
    protected virtual async Task<bool?> ResolveDomainDeliverableAsync(string domain, CancellationToken cancellationToken)
    {
        try
        {
            var response = await _lookupClient
                .QueryAsync(domain, QueryType.MX, QueryClass.IN, cancellationToken)
                .ConfigureAwait(false);

            // A confirmed non-existent domain is the one definitive
            // negative — reject it.
            if (response.Header.ResponseCode == DnsHeaderResponseCode.NotExistentDomain)
            {
                // NXDOMAIN is checked before the answer section because with ThrowDnsErrors off it
                // arrives as a normal response rather than an exception.
                return false;
            }

            if (response.Answers.MxRecords().Any())
            {
                return true;
            }

            // Checked only after the MX answers, so an errored response that still carries MX
            // records counts as deliverable.
            if (response.HasError)
            {
                return null; // transient resolver error — fail open, re-check next time
            }

            // No MX at all — fall back to A/AAAA per RFC 5321 §5.1 before giving up.
            var ipv4 = await _lookupClient
                .QueryAsync(domain, QueryType.A, QueryClass.IN, cancellationToken)
                .ConfigureAwait(false);
            if (ipv4.Answers.ARecords().Any())
            {
                return true;
            }

            var ipv6 = await _lookupClient
                .QueryAsync(domain, QueryType.AAAA, QueryClass.IN, cancellationToken)
                .ConfigureAwait(false);
            if (ipv6.Answers.AaaaRecords().Any())
            {
                return true;
            }

            // Both fallback queries must succeed cleanly for the absence of A/AAAA records to
            // count as a definitive negative.
            if (ipv4.HasError || ipv6.HasError)
            {
                return null; // inconclusive — fail open rather than reject on a flaky fallback
            }

            _logger.LogInformation(
                "Email domain {Domain} has no MX/A/AAAA records — treating as undeliverable",
                domain);
            return false;
        }
        catch (Exception ex)
        {
            // Transient resolver failure / timeout: do NOT reject — allow and
            // let a later check/verification step catch a bad address.
            _logger.LogWarning(
                ex,
                "MX lookup for {Domain} failed; allowing (fail-open)",
                domain);
            // Cancellation also lands here, so a cancelled token yields null (allow) rather than
            // an exception to the caller.
            return null;
        }
    }

    /// <summary>
    /// The portion after the last <c>@</c>, or <c>null</c> when the input is empty or
    /// has no non-empty domain part.
    /// </summary>
    public static string? ExtractDomain(string? email)
    {
        if (string.IsNullOrWhiteSpace(email))
        {
            return null;
        }

        var atIndex = email.LastIndexOf('@');
        if (atIndex <= 0 || atIndex == email.Length - 1)
        {
            return null;
        }

        // Trailing dots are removed so the FQDN form "example.com." matches "example.com"; a
        // domain made only of dots becomes empty and is rejected.
        var domain = email[(atIndex + 1)..].Trim().TrimEnd('.');
        return domain.Length > 0 ? domain : null;
    }
}
