/*
 * Summary of a spec version without notes or changelog; RowVersion defaults to null when omitted.
 */
using System;
using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record SpecVersionDto(
    Guid Id,
    string VersionNumber,
    VersionStatus Status,
    DateTime CreatedAt,
    DateTime? PublishedAt,
    PublishTarget? PublishTarget,
    string? RowVersion = null);
