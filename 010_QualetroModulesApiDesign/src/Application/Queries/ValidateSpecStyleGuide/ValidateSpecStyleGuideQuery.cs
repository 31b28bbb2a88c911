/*
 * Query for a style guide report on one stored spec, located by organization id and project and
 * spec public ids; unlike the component fetch query, it carries no user id.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.ValidateSpecStyleGuide;

[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record ValidateSpecStyleGuideQuery(
    long   OrganizationId,
    Guid   ProjectPublicId,
    Guid   SpecPublicId
) : IQuery<StyleGuideValidationReportDto>, IProjectScoped;
