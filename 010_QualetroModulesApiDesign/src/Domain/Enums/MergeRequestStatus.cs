/*
 * Merge request states from Open through Merged, Rejected or Closed.
 */
namespace Qualetro.Modules.ApiDesign.Domain.Enums;

public enum MergeRequestStatus
{
    Open,
    InReview,
    Approved,
    Merged,
    Rejected,
    Closed,
}
