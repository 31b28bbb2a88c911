namespace Qualetro.Modules.Security.Contracts.Dtos;

/// <summary>
/// Origin of a finding's remediation guidance — the static guidance library or
/// an AI provider.
/// </summary>
public enum RemediationSource
{
    /// <summary>
    /// Static is value 0, so an unset source means library guidance.
    /// </summary>
    Static,
    Ai,
}
