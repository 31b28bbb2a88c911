/*
 * Requests the documentation for one public slug and version number, gated by organization
 * membership rather than project access.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetAuthenticatedDocumentationBySlug;

[RequireOrgMembership]
public record GetAuthenticatedDocumentationBySlugQuery(long OrganizationId, string PublicSlug, string VersionNumber) : IQuery<DocumentationDto>;
