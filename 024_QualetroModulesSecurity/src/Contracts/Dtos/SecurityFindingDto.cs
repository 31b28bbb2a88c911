/*
 * Flat record describing one security finding: the scan runs it belongs to, its scanner
 * classification, triage state such as assignment and resolution, and audit timestamps.
 */
using Qualetro.Modules.Security.Domain.Enums;

namespace Qualetro.Modules.Security.Contracts.Dtos;

/// <summary>
/// ResolvedAt is a DateTimeOffset while CreatedAt and ModifiedAt are DateTime values, so these
/// timestamps carry offsets differently.
/// </summary>
public record SecurityFindingDto(
	Guid Id,
	Guid ScanRunPublicId,
	Guid FirstSeenScanRunPublicId,
	string ScannerId,
	string? OwaspCategory,
	Severity Severity,
	Confidence Confidence,
	FindingStatus Status,
	string Title,
	string Description,
	string? Path,
	string? Method,
	string? ReproductionCurl,
	string? GuidanceId,
	Guid? AssignedToUserId,
	string? AssignedToUserName,
	string? ResolutionNotes,
	DateTimeOffset? ResolvedAt,
	Guid? ResolvedByUserId,
	DateTime CreatedAt,
	DateTime? ModifiedAt);
