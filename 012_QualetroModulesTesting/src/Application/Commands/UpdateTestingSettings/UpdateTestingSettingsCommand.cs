using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.UpdateTestingSettings;

/// <summary>
/// Updates the project's testing settings. Currently only carries
/// <c>SchemaNullMode</c>.
///
/// Carries <see cref="IProjectScoped"/> so project access is checked against
/// <see cref="ProjectPublicId"/>.
/// </summary>
[RequirePermission("tests:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record UpdateTestingSettingsCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    string? SchemaNullMode,
    long ModifierUserId) : ICommand<TestingSettingsDto>, IProjectScoped;
