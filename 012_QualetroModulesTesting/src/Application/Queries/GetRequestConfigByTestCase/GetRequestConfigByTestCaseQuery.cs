/*
 * Query message asking for a test case's request configuration detail, carrying the organization,
 * test case and user identifiers.
 */
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Queries.GetRequestConfigByTestCase;

/// <summary>
/// Project access is resolved through TestCasePublicId, because this record carries no project
/// identifier of its own.
/// </summary>
[RequirePermission("tests:read")]
[RequireProjectAccessVia(ProjectScopedResource.TestCase, "TestCasePublicId")]
public record GetRequestConfigByTestCaseQuery(
    long OrganizationId,
    Guid TestCasePublicId,
    long UserId) : IQuery<RequestConfigDetailDto>;
