using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.DeleteTestSuite;

// Project resolved from the owning TestSuite.
[RequirePermission("tests:write")]
[RequireProjectAccessVia(ProjectScopedResource.TestSuite, "TestSuitePublicId", TeamProjectRole.Editor)]
public record DeleteTestSuiteCommand(long OrganizationId, Guid TestSuitePublicId, long DeleterUserId) : ICommand;
