/*
 * Immutable record carrying a numeric version id, version number string and the spec's public
 * Guid.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record LatestPublishedVersionInfo(long VersionId, string VersionNumber, Guid SpecPublicId);
