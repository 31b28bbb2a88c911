using MediatR;
using Qualetro.Modules.Documentation.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Queries.GetSpecUsageInDocs;

/// <summary>
/// Returns the usage of the snapshots under <paramref name="SpecPublicId"/> in the
/// documentations of a project, together with their drift status.
/// </summary>
[RequirePermission("docs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetSpecUsageInDocsQuery(
    Guid ProjectPublicId,
    Guid SpecPublicId,
    long OrganizationId,
    bool IncludePublished = false
) : IQuery<SpecUsageInDocsResult>, IProjectScoped;
