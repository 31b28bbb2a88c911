using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.DeleteResponseExtraction;

/// <summary>
/// Deletes a response extraction rule. Access is checked through the rule's project;
/// <c>tests:write</c> permission.
/// </summary>
[RequireProjectAccessVia(ProjectScopedResource.ResponseExtraction, idProperty: "ExtractionPublicId")]
[RequirePermission("tests:write")]
public record DeleteResponseExtractionCommand(long OrganizationId, Guid ExtractionPublicId, long UserId) : ICommand;
