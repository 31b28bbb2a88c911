/*
 * Summarises one public API for listing: its identity, latest version, last publish time (null if
 * unset), logo and endpoint count.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record PublicApiSummaryDto(
    string Slug,
    string Name,
    string Description,
    string LatestVersion,
    DateTime? LastPublishedAt,
    string LogoUrl,
    int EndpointCount);
