/*
 * Records that carry documentation settings, branding and a published spec version's content,
 * where DocumentationDto can embed branding, a versioning strategy and the available versions.
 */
using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record DocSettingsDto(
    Guid SpecId,
    string LogoUrl,
    string PrimaryColor,
    string AccentColor,
    string FooterText,
    DocAccessLevel AccessLevel,
    string PublicSlug);

/// <summary>
/// Every field here is nullable, unlike the matching non-nullable strings in DocSettingsDto.
/// </summary>
public record DocBrandingDto(
    string? LogoUrl,
    string? PrimaryColor,
    string? AccentColor,
    string? FooterText);

/// <summary>
/// The last four parameters default to null, so callers may omit them.
/// </summary>
public record DocumentationDto(
    Guid SpecId,
    string SpecName,
    Guid VersionId,
    string VersionNumber,
    string? Description,
    string OpenApiJson,
    string PublishTarget,
    DateTime PublishedAt,
    string? Slug = null,
    DocBrandingDto? Branding = null,
    VersioningStrategyDto? VersioningStrategy = null,
    IReadOnlyList<DocVersionInfoDto>? AvailableVersions = null);
