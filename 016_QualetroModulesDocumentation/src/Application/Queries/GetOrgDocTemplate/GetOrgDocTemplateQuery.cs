using Qualetro.Modules.Documentation.Application.Queries.GetOrgDocTemplates;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Queries.GetOrgDocTemplate;

/// <summary>
/// Gets a single org Doc Template by public ID.
///
/// AUTHORIZATION FILTERS:
/// - RequireOrgMembership :  OrganizationId is the org whose templates are being read.
/// </summary>
[RequireOrgMembership]
public record GetOrgDocTemplateQuery(long OrganizationId, Guid TemplatePublicId) : IQuery<OrgDocTemplateDto>;
