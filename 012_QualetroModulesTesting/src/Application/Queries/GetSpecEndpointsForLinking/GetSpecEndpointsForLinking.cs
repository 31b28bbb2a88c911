/*
 * Query record listing an API specification's endpoints as options for linking, each returned as
 * the small DTO declared below it.
 */
using MediatR;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Queries.GetSpecEndpointsForLinking;

/// <summary>
/// Project access is resolved through the specification named by SpecPublicId, and VersionPublicId
/// may be null.
/// </summary>
[RequirePermission("tests:read")]
[RequireProjectAccessVia(ProjectScopedResource.ApiSpecification, nameof(SpecPublicId))]
public record GetSpecEndpointsForLinkingQuery(
    long OrganizationId,
    Guid SpecPublicId,
    Guid? VersionPublicId = null
) : IQuery<IReadOnlyList<SpecEndpointLinkDto>>;

/// <summary>
/// Each endpoint carries its path and method, and VersionNumber defaults to null when no version is
/// given.
/// </summary>
public record SpecEndpointLinkDto(
    Guid PublicId,
    string Path,
    string Method,
    string? VersionNumber = null);
