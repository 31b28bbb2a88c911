/*
 * Query for an organization's doc templates, optionally narrowed by page type.
 */
using Qualetro.Modules.Documentation.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Queries.GetOrgDocTemplates;

/// <summary>
/// PageType defaults to null, so callers may omit it.
/// </summary>
[RequireOrgMembership]
public record GetOrgDocTemplatesQuery(
    long OrganizationId,
    DocPageType? PageType = null
) : IQuery<List<OrgDocTemplateDto>>;
