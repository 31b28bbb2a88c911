/*
 * Describes one import of variable text in a given format into a project environment, with a
 * duplicate strategy and secret keys, needing project Editor role plus projects write permission,
 * and replying with four counts.
 */
using Qualetro.Modules.Projects.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Projects.Application.Commands.ImportVariables;

[RequireProjectAccess(TeamProjectRole.Editor)]
[RequirePermission(Permissions.ProjectsWrite)]
public record ImportVariablesCommand(
    Guid ProjectPublicId,
    Guid EnvironmentPublicId,
    string Content,
    ExportFormat Format,
    ImportDuplicateStrategy DuplicateStrategy,
    IReadOnlyList<string> SecretKeys,
    long UserId) : ICommand<ImportVariablesResult>, IProjectScoped;

public record ImportVariablesResult(int Created, int Updated, int Skipped, int Errors);
