/*
 * Four portal preview states, with Queued first and zero by default.
 */
namespace Qualetro.Modules.Documentation.Domain.Enums;

public enum PortalPreviewStatus
{
    Queued,
    Rendering,
    Ready,
    Failed
}
