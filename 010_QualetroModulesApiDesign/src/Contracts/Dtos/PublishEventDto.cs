/*
 * Records one publish action: its target, release notes and time, plus the publishing user's id
 * and display name.
 */
using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record PublishEventDto(
    Guid Id,
    PublishTarget PublishTarget,
    string ReleaseNotes,
    DateTime PublishedAt,
    Guid PublishedByUserId,
    string PublishedByUserName);
