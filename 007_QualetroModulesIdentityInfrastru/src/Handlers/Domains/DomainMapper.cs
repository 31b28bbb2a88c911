/*
 * Turns a VerifiedDomain entity into the DTO that the domain handlers return. The DTO includes the
 * DNS host and value needed for verification.
 */
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Domain.Entities;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers.Domains
{
    internal static class DomainMapper
    {
        /// <summary>
        /// Prepended to the token, so token "abc" yields the record value "qualetro-verify=abc".
        /// </summary>
        public const string DnsRecordValuePrefix = "qualetro-verify=";

        /// <summary>
        /// The host is always "@", meaning the record goes on the domain itself rather than a
        /// subdomain.
        /// </summary>
        public static VerifiedDomainDto ToDto(VerifiedDomain domain) =>
            new(
                domain.PublicId,
                domain.Domain,
                domain.VerificationToken,
                "@",
                DnsRecordValuePrefix + domain.VerificationToken,
                domain.VerificationMethod,
                domain.VerifiedAt,
                domain.SsoRequired,
                domain.CreatedAt);
    }
}
