/*
 * Carries the input for creating a named table of test data under a test suite. The command yields
 * the set's detail DTO.
 */
using MediatR;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.CreateTestDataSet;

/// <summary>
/// Rows is a jagged array of strings beside the Columns array. Access needs the same permission and
/// suite-based Editor check.
/// </summary>
[RequirePermission("tests:write")]
[RequireProjectAccessVia(ProjectScopedResource.TestSuite, nameof(TestSuitePublicId), TeamProjectRole.Editor)]
public record CreateTestDataSetCommand(
    long OrganizationId,
    Guid TestSuitePublicId,
    string Name,
    string? Description,
    string[] Columns,
    string[][] Rows,
    long CreatorUserId
) : ICommand<TestDataSetDetailDto>;
