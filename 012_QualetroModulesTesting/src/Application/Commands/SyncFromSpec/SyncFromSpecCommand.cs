/*
 * Command that syncs one test case from a spec and returns no result. An environment can be named,
 * but it may be left null.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.SyncFromSpec;

[RequirePermission("tests:write")]
[RequireProjectAccessVia(ProjectScopedResource.TestCase, nameof(TestCasePublicId), TeamProjectRole.Editor)]
public record SyncFromSpecCommand(
    long OrganizationId,
    Guid TestCasePublicId,
    long UserId,
    Guid? EnvironmentPublicId = null
) : ICommand;
