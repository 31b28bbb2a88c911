using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

/// <summary>
/// Wire shape for one row of the promotion history of a spec.
/// </summary>
/// <remarks>
/// <para><b>Why flattened identity columns instead of nested DTOs.</b> The timeline rows
/// are read-only audit facts; their consumers want a flat record per row.</para>
///
/// <para><b>Why <c>VersionNumber</c> AND <c>VersionId</c>.</b> The Id is canonical for
/// joins; the String is what humans read. Including both saves a per-row lookup.</para>
/// </remarks>
public record SpecPromotionDto(
    Guid Id,
    Guid EnvironmentId,
    string EnvironmentName,
    Guid VersionId,
    string VersionNumber,
    PinSource Source,
    bool FrozeVersion,
    bool IsRollback,
    DateTime PromotedAt,
    Guid? PromotedBy);
