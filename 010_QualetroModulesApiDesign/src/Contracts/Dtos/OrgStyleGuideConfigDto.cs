/*
 * Immutable record of an organization's style guide flags, creation time and nullable modification
 * time.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record OrgStyleGuideConfigDto(
    Guid Id,
    bool IsEnabled,
    bool EnforceOnPublish,
    DateTime CreatedAt,
    DateTime? ModifiedAt);
