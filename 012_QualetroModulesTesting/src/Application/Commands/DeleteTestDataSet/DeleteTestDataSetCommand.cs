using Qualetro.Modules.Testing.Domain.Authorization;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.DeleteTestDataSet;

/// <summary>
/// Resources/Actions: <see cref="TestDataSetPermissionManifest"/> (<c>tests:write</c>, project via data set).
/// </summary>
[RequirePermission("tests:write")]
[RequireProjectAccessVia(ProjectScopedResource.TestDataSet, "TestDataSetPublicId")]
public record DeleteTestDataSetCommand(long OrganizationId, Guid TestDataSetPublicId, long DeleterUserId) : ICommand;
