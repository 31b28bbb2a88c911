/*
 * Three feedback target kinds; an unassigned value defaults to Page, which is zero.
 */
namespace Qualetro.Modules.Documentation.Application.Queries.GetPageFeedback;

public enum FeedbackTargetKind
{
    Page,
    ApiEndpoint,
    ApiIndex
}
