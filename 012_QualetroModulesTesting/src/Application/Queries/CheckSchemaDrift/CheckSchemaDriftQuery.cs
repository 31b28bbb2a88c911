using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.Testing.Contracts.Dtos;

namespace Qualetro.Modules.Testing.Application.Queries.CheckSchemaDrift;

/// <summary>
/// Authorization: project-scoped on the test case's project.
/// </summary>
[RequirePermission("tests:read")]
[RequireProjectAccessVia(ProjectScopedResource.TestCase, "TestCasePublicId", TeamProjectRole.Viewer)]
public record CheckSchemaDriftQuery(
    long OrganizationId,
    Guid TestCasePublicId,
    bool CheckAgainstLinkedVersion = false,
    Guid? EnvironmentPublicId = null) : IQuery<SchemaDriftResultDto>;
