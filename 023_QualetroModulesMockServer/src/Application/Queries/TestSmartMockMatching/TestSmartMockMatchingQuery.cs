/*
 * Read query that tests how one schema field, given its name, type and optional format, is matched
 * on a mock server.
 */
using Qualetro.Modules.MockServer.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.MockServer.Application.Queries.TestSmartMockMatching;

/// <summary>
/// Callers need the mock-server read permission and the Viewer role on the project reached through
/// the MockServerPublicId property.
/// </summary>
[RequirePermission("mock-server:read")]
[RequireProjectAccessVia(ProjectScopedResource.MockServer, "MockServerPublicId", TeamProjectRole.Viewer)]
public record TestSmartMockMatchingQuery(
    long OrganizationId,
    Guid MockServerPublicId,
    string FieldName,
    string SchemaType,
    string? SchemaFormat
) : IQuery<TestSmartMockMatchingResultDto>;
