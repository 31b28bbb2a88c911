/*
 * Command record describing one assertion to add to the test case named by TestCasePublicId,
 * answered with an AssertionDto.
 */
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.AddAssertion;

/// <summary>
/// Declares tests:write plus Editor access on the test case's project.
/// </summary>
[RequirePermission("tests:write")]
[RequireProjectAccessVia(ProjectScopedResource.TestCase, nameof(TestCasePublicId), TeamProjectRole.Editor)]
public record AddAssertionCommand(
    long OrganizationId,
    Guid TestCasePublicId,
    AssertionType Type,
    AssertionOperator Operator,
    string? Target,
    string? ExpectedValue,
    bool IsEnabled,
    long UserId) : ICommand<AssertionDto>;
