/*
 * Defines a read query that takes an organization ID and a test case public ID and returns one
 * LinkedEndpointRequestContractDto.
 */
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Infrastructure.Persistence;
using Qualetro.Modules.Testing.Application.Services;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Qualetro.Shared.Extensions;

namespace Qualetro.Modules.Testing.Application.Queries.GetLinkedEndpointRequestContract;

/// <summary>
/// With no ProjectPublicId, project access is declared through the TestCase resource named by the
/// TestCasePublicId parameter; the string literal matches that parameter name, so keep them in step
/// on rename.
/// </summary>
[RequirePermission(Permissions.TestsRead)]
[RequireProjectAccessVia(ProjectScopedResource.TestCase, "TestCasePublicId", TeamProjectRole.Viewer)]
public record GetLinkedEndpointRequestContractQuery(long OrganizationId, Guid TestCasePublicId)
    : IQuery<LinkedEndpointRequestContractDto>;
