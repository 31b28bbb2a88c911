using System.Reflection;
using Qualetro.Shared.Authorization;

namespace Qualetro.Shared.Behaviors;

/// <summary>
/// Pipeline view of an <c>IRequest</c>'s authorization metadata, resolved once per request TYPE.
/// <para>
/// The authorization behaviors run on EVERY MediatR request in the app but almost none carry
/// authorization attributes; reflecting them on each call put 3-6 lookups per request on the API
/// hot path. The metadata is immutable per type, so it can be resolved once (<see cref="Resolve"/>)
/// and shared by every request thread.
/// </para>
/// </summary>
internal sealed class RequestAuthMetadata
{
    /// <summary>
    /// Each property is null when the request type carries no such attribute; Inherited = true on
    /// the attributes means a base request class's markers count too.
    /// </summary>
    public required AllowAnonymousRequestAttribute? AllowAnonymous { get; init; }
    public required SystemRequestAttribute? SystemRequest { get; init; }
    public required RequirePermissionAttribute? Permission { get; init; }
    public required RequireOrgMembershipAttribute? Membership { get; init; }
    public required RequireProjectAccessAttribute? ProjectAccess { get; init; }
    public required RequireProjectAccessViaAttribute? ProjectAccessVia { get; init; }
    public required RequireOrgContextMatchAttribute? OrgContextMatch { get; init; }
    public required RequireVerifiedEmailAttribute? VerifiedEmail { get; init; }
    public required RequireAuthenticatedUserAttribute? AuthenticatedUser { get; init; }
    /// <summary>True when any guard attribute is present (the default-deny check input).</summary>
    public required bool HasRequireAttribute { get; init; }

    /// <summary>
    /// Reflects directly on every call with no caching of its own, so callers must hold the result
    /// per type to get the once-per-type saving.
    /// </summary>
    public static RequestAuthMetadata Resolve(Type requestType) => new()
    {
        AllowAnonymous = requestType.GetCustomAttribute<AllowAnonymousRequestAttribute>(),
        SystemRequest = requestType.GetCustomAttribute<SystemRequestAttribute>(),
        Permission = requestType.GetCustomAttribute<RequirePermissionAttribute>(),
        Membership = requestType.GetCustomAttribute<RequireOrgMembershipAttribute>(),
        ProjectAccess = requestType.GetCustomAttribute<RequireProjectAccessAttribute>(),
        ProjectAccessVia = requestType.GetCustomAttribute<RequireProjectAccessViaAttribute>(),
        OrgContextMatch = requestType.GetCustomAttribute<RequireOrgContextMatchAttribute>(),
        VerifiedEmail = requestType.GetCustomAttribute<RequireVerifiedEmailAttribute>(),
        AuthenticatedUser = requestType.GetCustomAttribute<RequireAuthenticatedUserAttribute>(),
        HasRequireAttribute = requestType.GetCustomAttribute<RequirePermissionAttribute>() is not null ||
                              requestType.GetCustomAttribute<RequireOrgMembershipAttribute>() is not null ||
                              requestType.GetCustomAttribute<RequireProjectAccessAttribute>() is not null ||
                              requestType.GetCustomAttribute<RequireProjectAccessViaAttribute>() is not null ||
                              requestType.GetCustomAttribute<RequireOrgContextMatchAttribute>() is not null ||
                              requestType.GetCustomAttribute<RequireVerifiedEmailAttribute>() is not null ||
                              requestType.GetCustomAttribute<RequireAuthenticatedUserAttribute>() is not null,
    };
}
