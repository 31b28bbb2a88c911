/*
 * Merge resolution choices: KeepMain, KeepBranch or Custom; KeepMain is zero.
 */
namespace Qualetro.Modules.ApiDesign.Domain.Enums;

public enum MergeResolutionType
{
    KeepMain,
    KeepBranch,
    Custom,
}
