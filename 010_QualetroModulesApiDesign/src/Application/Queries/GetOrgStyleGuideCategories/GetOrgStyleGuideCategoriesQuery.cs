/*
 * Query for an organization's style guide categories, answered as a read-only list of
 * StyleGuideCategoryDto and marked with the governance-management permission.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetOrgStyleGuideCategories;

[RequirePermission(Permissions.OrgManageGovernance)]
public record GetOrgStyleGuideCategoriesQuery(long OrganizationId) : IQuery<IReadOnlyList<StyleGuideCategoryDto>>;
