using System;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.CreateTestSuite;

/// <summary>
/// Creates a test suite in the named project.
/// </summary>
[RequireProjectAccess(TeamProjectRole.Editor)]
[RequirePermission("tests:write")]
public record CreateTestSuiteCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    string Name,
    string? Description,
    string[]? Tags,
    long CreatorUserId) : ICommand<TestSuiteDetailDto>, IProjectScoped;
