namespace Qualetro.Shared.Authorization;

/// <summary>
/// Marks a request as REQUIRING a claimed organization context (plan-persistence-hardening slice 9,
/// "require X-Organization-Id for org-context request types").
/// <para>
/// NAMING NOTE: despite the name, this attribute does NOT run a per-request organization-membership
/// lookup on its own. The pipeline's permission behavior already validates organization membership
/// server-side for every claimed organization (<c>IUserOrganizationRepository.IsMemberAsync</c>) and
/// rejects a non-member with <c>OrganizationAccessDenied</c> regardless of this attribute. This
/// attribute exists to close the SEPARATE gap the pipeline left open: when a request type is meant to
/// run in an organization context but the caller sent no <c>X-Organization-Id</c>, the pipeline would
/// silently resolve to "no organization" and return whatever the user can broadly access instead of
/// rejecting the request. Putting this attribute on a request type (alongside its
/// <see cref="RequirePermissionAttribute"/>) makes the permission behavior reject missing organization
/// context with <c>OrgContextRequired</c> — pure context enforcement, not a second membership check,
/// so checking membership stays in ONE place. See
/// <see cref="RequireOrgContextMatchAttribute"/> for the same pattern on REQUIRED-tenant requests.
/// </para>
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
public sealed class RequireOrgMembershipAttribute : Attribute
{
}
