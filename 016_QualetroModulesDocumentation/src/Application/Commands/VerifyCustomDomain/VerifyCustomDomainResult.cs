/*
 * Outcome of a custom-domain check: an overall flag, separate CNAME and TXT flags, the expected
 * record values, any error text and the resulting status.
 */
namespace Qualetro.Modules.Documentation.Application.Commands.VerifyCustomDomain;

public record VerifyCustomDomainResult(
    bool Verified,
    bool CnameValid,
    bool TxtValid,
    string? CnameTarget,
    string? TxtValue,
    string? ErrorMessage,
    string? CustomDomainStatus
);
