/*
 * Carries an organization's descriptive fields, usage type, region and creation time, paired with
 * one member role and its permission names.
 */
using Qualetro.Modules.Identity.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.Regions;

namespace Qualetro.Modules.Identity.Contracts.Dtos;

public record OrganizationWithRoleDto(
    Guid Id,
    string Name,
    string Slug,
    string Description,
    string LogoUrl,
    UsageType UsageType,
    DateTime CreatedAt,
    RegionCode Region,
    MemberRole Role,
    IReadOnlyList<string> Permissions);
