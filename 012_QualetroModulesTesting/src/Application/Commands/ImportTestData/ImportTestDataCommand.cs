/*
 * Command record carrying tabular test data (column names and string rows) to import into a test
 * suite, optionally into an existing data set, under a chosen mode.
 */
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.ImportTestData;

/// <summary>
/// Project access is resolved through the test suite. The string must match the TestSuitePublicId
/// property name, so rename both together.
/// </summary>
[RequirePermission("tests:write")]
[RequireProjectAccessVia(ProjectScopedResource.TestSuite, "TestSuitePublicId",
    TeamProjectRole.Editor)]
public record ImportTestDataCommand(
    long OrganizationId,
    Guid TestSuitePublicId,
    Guid? TargetDataSetPublicId,
    string Name,
    string? Description,
    string[] Columns,
    string[][] Rows,
    Qualetro.Modules.Testing.Application.Commands.ImportTestData.ImportMode Mode,
    long CreatorUserId) : ICommand<TestDataSetDetailDto>;
