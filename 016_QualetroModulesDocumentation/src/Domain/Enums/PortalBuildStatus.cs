/*
 * Four portal build states; Queued is zero and so the default.
 */
namespace Qualetro.Modules.Documentation.Domain.Enums;

public enum PortalBuildStatus
{
    Queued,
    Building,
    Success,
    Failed
}
