namespace Qualetro.Shared.Authorization;

/// <summary>
/// Marks a request as REQUIRING a claimed organization context (plan-persistence-hardening slice 9,
/// "require X-Organization-Id for org-context request types"). Like <see cref="RequireOrgMembershipAttribute"/>,
/// this is NOT a per-request membership check on its own — pair it with <see cref="RequirePermissionAttribute"/>
/// (the permission behavior already verifies membership for a claimed organization) so the membership
/// validation stays singular and is not duplicated across two behaviors.
/// <para>
/// Pure context enforcement: when this attribute is present and the request has NO organization
/// context, the pipeline rejects it with <c>OrgContextRequired</c> (403). This closes the case where a
/// request type that genuinely needs an organization resolved silently as "no organization" and proceeded
/// — which historically could broaden data access instead of denying it. It does NOT alter any other
/// path: requests without this attribute keep their exact prior behavior, and a request WITH this
/// attribute whose organization context resolves normally is unaffected beyond the explicit context check.
/// </para>
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
public sealed class RequireOrgContextMatchAttribute : Attribute
{
}
