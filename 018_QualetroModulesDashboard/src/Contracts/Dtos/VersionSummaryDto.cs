/*
 * Immutable record for one version, whose publish time and changelog may be null.
 */
using System;

namespace Qualetro.Modules.Dashboard.Contracts.Dtos;

public record VersionSummaryDto(
    string Version,
    string Status,
    DateTime? PublishedAt,
    string? Changelog
);
