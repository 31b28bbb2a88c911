/*
 * Two rebase resolutions: keep the main side or the branch side.
 */
namespace Qualetro.Modules.ApiDesign.Domain.Enums;

public enum RebaseResolutionType
{
    KeepMain,
    KeepBranch,
}
