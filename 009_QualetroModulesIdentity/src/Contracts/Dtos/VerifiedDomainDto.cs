/*
 * Immutable record of a domain with its verification token, optional record name and value,
 * verification method, optional verified time and SSO flag.
 */
using Qualetro.Modules.Identity.Domain.Enums;

namespace Qualetro.Modules.Identity.Contracts.Dtos;

public record VerifiedDomainDto(
    Guid Id,
    string Domain,
    string VerificationToken,
    string? VerificationRecordName,
    string? VerificationRecordValue,
    DomainVerificationMethod VerificationMethod,
    DateTime? VerifiedAt,
    bool SsoRequired,
    DateTime CreatedAt);
