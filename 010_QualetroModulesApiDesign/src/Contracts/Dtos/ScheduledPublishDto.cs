/*
 * Record describing one scheduled publish: target, release notes, due time, status, creator, and
 * nullable execution, cancellation and failure details.
 */
using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record ScheduledPublishDto(
    Guid Id,
    PublishTarget PublishTarget,
    string ReleaseNotes,
    DateTime ScheduledFor,
    ScheduledPublishStatus Status,
    DateTime CreatedAt,
    Guid CreatedByUserId,
    string CreatedByUserName,
    DateTime? ExecutedAt,
    DateTime? CancelledAt,
    string? FailureReason
);
