using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

/// <summary>
/// Outcome of a single promotion of a spec version to an environment: which environment,
/// which version, and what the environment's pointer held before.
/// </summary>
/// <remarks>
/// <para><b>Why ship both an identity (target / version) AND the previous version.</b>
/// A caller reading <c>PreviousVersionNumber</c> can tell whether the promotion was a
/// no-op (same value) or a real change (different value) without a follow-up lookup.</para>
///
/// <para><b>Why <c>IsRollback</c> exists alongside <c>Source</c>.</b>
/// <see cref="PinSource"/> records which gesture drove the pin; <c>IsRollback</c> records
/// whether the promotion stepped the environment backwards.</para>
/// </remarks>
public record PromotionResultDto(
    Guid PromotionId,
    Guid EnvironmentId,
    string EnvironmentName,
    Guid VersionId,
    string VersionNumber,
    bool FrozeVersion,
    string? PreviousVersionNumber,
    PinSource Source,
    bool IsRollback = false);
