/*
 * Describes a paged request for the publish history of one version of one spec within a project.
 */
using MediatR;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetPublishHistory;

/// <summary>
/// Needs specs:read and the Viewer role; with Skip 0 and Take 50 as defaults, a request without
/// paging asks for the first 50 entries.
/// </summary>
[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetPublishHistoryQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid VersionPublicId,
    int Skip = 0,
    int Take = 50) : IQuery<PublishHistoryDto>, IProjectScoped;
