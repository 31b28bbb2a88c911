/*
 * Review outcomes Pending, Approved or ChangesRequested; Pending is the zero default.
 */
namespace Qualetro.Modules.ApiDesign.Domain.Enums;

public enum ReviewStatus
{
    Pending,
    Approved,
    ChangesRequested,
}
