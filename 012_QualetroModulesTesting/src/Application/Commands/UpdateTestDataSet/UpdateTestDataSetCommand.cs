using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.UpdateTestDataSet;

/// <summary>
/// Replaces a data-set's columns and rows, along with its name and description.
///
/// Project access is resolved from the data set identified by
/// <c>TestDataSetPublicId</c>.
/// </summary>
[RequirePermission("tests:write")]
[RequireProjectAccessVia(ProjectScopedResource.TestDataSet, idProperty: "TestDataSetPublicId", TeamProjectRole.Editor)]
public record UpdateTestDataSetCommand(
    long OrganizationId,
    Guid TestDataSetPublicId,
    string? Name,
    string? Description,
    string[] Columns,
    string[][] Rows,
    long ModifierUserId) : ICommand<TestDataSetDetailDto>;
