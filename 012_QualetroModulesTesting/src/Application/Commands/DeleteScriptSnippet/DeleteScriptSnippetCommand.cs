using Qualetro.Modules.Testing.Domain.Authorization;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.DeleteScriptSnippet;

/// <summary>
/// Resources/Actions: <see cref="ScriptSnippetPermissionManifest"/> (<c>tests:write</c>, project via snippet).
/// </summary>
[RequirePermission("tests:write")]
[RequireProjectAccessVia(ProjectScopedResource.ScriptSnippet, "SnippetPublicId")]
public record DeleteScriptSnippetCommand(long OrganizationId, Guid SnippetPublicId, long UserId) : ICommand;
