/*
 * Returned by a portal preview: the preview's id and its status text.
 */
namespace Qualetro.Modules.Documentation.Application.Commands.PreviewPortal;

public record PreviewPortalResult(Guid PreviewId, string Status);
