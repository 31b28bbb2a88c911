/*
 * Immutable request carrying a script snippet's new name, description, code and tags, answered
 * with a ScriptSnippetDto and gated on tests:write plus Editor access to the snippet's project.
 */
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.UpdateScriptSnippet;

[RequirePermission("tests:write")]
[RequireProjectAccessVia(ProjectScopedResource.ScriptSnippet, "SnippetPublicId", TeamProjectRole.Editor)]
public record UpdateScriptSnippetCommand(
    long OrganizationId,
    Guid SnippetPublicId,
    string Name,
    string Description,
    string Code,
    string[] Tags,
    long UserId) : ICommand<ScriptSnippetDto>;
