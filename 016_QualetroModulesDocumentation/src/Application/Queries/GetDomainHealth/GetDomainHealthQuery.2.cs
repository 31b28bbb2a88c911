/*
 * Carries DNS and SSL validity flags, an optional error text and an optional last-check time.
 */
namespace Qualetro.Modules.Documentation.Application.Queries.GetDomainHealth;

public record DomainHealthDto(
    bool DnsValid,
    bool SslValid,
    string? Error,
    DateTime? LastCheckedAt);
