using System;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.CreateTestSuiteFolder;

/// <summary>
/// Creates a test-suite folder in the named project, optionally under a parent folder.
/// </summary>
[RequireProjectAccess(TeamProjectRole.Editor)]
[RequirePermission("tests:write")]
public record CreateTestSuiteFolderCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    string Name,
    string Icon,
    Guid? ParentFolderPublicId,
    long CreatorUserId) : ICommand<TestSuiteFolderDto>, IProjectScoped;
