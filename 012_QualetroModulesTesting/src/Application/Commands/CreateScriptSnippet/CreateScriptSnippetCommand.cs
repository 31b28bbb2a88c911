/*
 * Carries the input for creating a named, tagged script snippet inside one project and returns the
 * created snippet as a ScriptSnippetDto.
 */
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.CreateScriptSnippet;

/// <summary>
/// Callers need the tests:write permission plus the Editor role on the project given by
/// ProjectPublicId.
/// </summary>
[RequirePermission("tests:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record CreateScriptSnippetCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    string Name,
    string? Description,
    string Code,
    string[] Tags,
    long CreatorUserId) : ICommand<ScriptSnippetDto>, IProjectScoped;
