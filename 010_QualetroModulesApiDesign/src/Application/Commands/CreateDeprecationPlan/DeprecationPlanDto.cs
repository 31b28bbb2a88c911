/*
 * Holds a deprecation plan for an entity: its phase, announce and sunset times, successors,
 * migration guide, and throttling, warning-header and shutdown settings.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.CreateDeprecationPlan;

/// <summary>
/// The approval and rejection fields default to null, so positional callers may omit them.
/// </summary>
public record DeprecationPlanDto(
  Guid Id, string EntityType, Guid EntityPublicId, string Phase,
  DateTimeOffset AnnouncedAt, DateTimeOffset SunsetAt,
  Guid? SuccessorEndpointPublicId, Guid? SuccessorSpecPublicId,
  string MigrationGuide, bool EnableRateLimiting, int RateLimitReductionPercent,
  bool EnableWarningHeader, bool AutoShutdown, int SoftShutdownDays,
  DateTime CreatedAt, DateTime? ModifiedAt, DateTimeOffset? ApprovedAt = null,
  DateTimeOffset? RejectedAt = null, string? RejectionComment = null);
