using System;
using Qualetro.Modules.Dashboard.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Dashboard.Application.Queries.GetSpecStaleArtifacts;

/// <summary>
/// Lists stale mock rules and test suites referencing a spec.
/// </summary>
[RequireProjectAccess]
public record GetSpecStaleArtifactsQuery(
    long   OrganizationId,
    Guid   ProjectPublicId,
    Guid   SpecPublicId
) : IQuery<SpecStaleArtifactsDto>, IProjectScoped;
