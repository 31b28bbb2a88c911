/*
 * Branch states Active, Merged or Closed, with Active as zero.
 */
namespace Qualetro.Modules.ApiDesign.Domain.Enums;

public enum BranchStatus
{
    Active,
    Merged,
    Closed,
}
