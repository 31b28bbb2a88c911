namespace Qualetro.Modules.Documentation.Application.Commands.ProvisionCustomDomainSsl;

/// <summary>
/// Outcome of a provision-custom-domain-SSL request.
/// </summary>
public record ProvisionCustomDomainSslResult(bool Initiated, string CustomDomainStatus, string ErrorMessage);
