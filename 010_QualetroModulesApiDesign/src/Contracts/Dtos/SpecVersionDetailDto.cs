/*
 * Full view of one spec version, including release notes, changelog text and lifecycle timestamps.
 */
using System;
using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

/// <summary>
/// Alias, SunsetAt and RowVersion default to null, so callers can leave them out.
/// </summary>
public record SpecVersionDetailDto(
    Guid Id,
    string VersionNumber,
    VersionStatus Status,
    string ReleaseNotes,
    string Changelog,
    DateTime CreatedAt,
    DateTime? ModifiedAt,
    DateTime? PublishedAt,
    DateTime? DeprecatedAt,
    PublishTarget? PublishTarget,
    string? Alias = null,
    DateTime? SunsetAt = null,
    string? RowVersion = null);
