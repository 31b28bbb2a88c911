/*
 * Immutable record summarizing one organization API for listing, with nullable descriptive fields
 * and identifiers for its project, spec and latest published version.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record OrganizationApiSummaryDto(
    string Slug,
    string Name,
    string? Description,
    string? LatestVersion,
    DateTime? LastPublishedAt,
    string? LogoUrl,
    int EndpointCount,
    string? PublishTarget,
    Guid ProjectId,
    Guid SpecId,
    Guid LatestPublishedVersionId);
