using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

/// <summary>
/// Wire shape for one row of the per-environment pin table — the current effective pin
/// for a single named environment on a single Spec.
/// </summary>
/// <remarks>
/// <para><b>Why <c>IsFrozen</c> is carried inline.</b> Surfacing the version's frozen
/// state on the row saves every consuming surface a per-row version lookup.</para>
/// </remarks>
public record EnvironmentPinDto(
    Guid EnvironmentId,
    string EnvironmentName,
    Guid SpecId,
    Guid VersionId,
    string VersionNumber,
    bool IsFrozen,
    PinSource Source,
    DateTime PinnedAt);
