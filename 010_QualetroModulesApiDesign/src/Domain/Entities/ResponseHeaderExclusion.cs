using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.ApiDesign.Domain.Entities;

/// <summary>
/// Explicitly excludes a <see cref="HeaderComponent"/> from a specific response.
/// This is an exception table: by default, all active header components defined on
/// a response component (or linked via project rules) are applied in preview and export.
/// Exceptions override inheritance by removing a specific header pair.
///
/// Four scopes:
///   - Endpoint-scoped: <see cref="EndpointResponseId"/> is set → excludes from one endpoint response.
///   - Component-scoped: <see cref="ResponseComponentId"/> is set → excludes from one response component.
///   - Spec-scoped: <see cref="ApiSpecificationId"/> is set → excludes for all endpoints in a spec.
///   - Project-scoped: <see cref="ProjectId"/> is set → excludes for all specs in a project.
/// </summary>
public class ResponseHeaderExclusion : Entity
{
    /// <summary>Set when excluding from a specific endpoint response (endpoint-scoped).</summary>
    public long? EndpointResponseId { get; private set; }
    /// <summary>
    /// Only one of the four scopes is set by any single factory.
    /// </summary>
    public EndpointResponse? EndpointResponse { get; private set; }

    /// <summary>Set when excluding from a response component (component-scoped).</summary>
    public long? ResponseComponentId { get; private set; }
    public ResponseComponent? ResponseComponent { get; private set; }

    /// <summary>Set when excluding from all endpoints of a specific spec (spec-scoped).</summary>
    public long? ApiSpecificationId { get; private set; }

    /// <summary>Set when excluding from all endpoints of all specs in a project (project-scoped).</summary>
    public long? ProjectId { get; private set; }

    /// <summary>
    /// Required for every scope; none of the factories validates it.
    /// </summary>
    public long HeaderComponentId { get; private set; }
    public HeaderComponent HeaderComponent { get; private set; } = null!;
    public string? Reason { get; private set; }

    /// <summary>
    /// Private constructor so each instance goes through a factory that sets exactly one scope.
    /// </summary>
    private ResponseHeaderExclusion() { }

    /// <summary>Exclusion scoped to either an endpoint response or a response component.</summary>
    public static ResponseHeaderExclusion Create(
        long? endpointResponseId,
        long? responseComponentId,
        long headerComponentId,
        string? reason = null)
    {
        // Rejects both set or neither set; spec and project scopes use their own factories.
        if (endpointResponseId.HasValue == responseComponentId.HasValue)
            throw new ArgumentException("Exactly one of endpointResponseId or responseComponentId must be set.");

        return new ResponseHeaderExclusion
        {
            EndpointResponseId = endpointResponseId,
            ResponseComponentId = responseComponentId,
            HeaderComponentId = headerComponentId,
            Reason = reason?.Trim(),
        };
    }

    /// <summary>Spec-scoped exclusion — excludes this header from all endpoints of the given spec.</summary>
    public static ResponseHeaderExclusion CreateForSpec(
        long apiSpecificationId,
        long headerComponentId,
        string? reason = null)
    {
        // Zero or negative IDs throw ArgumentOutOfRangeException.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(apiSpecificationId);

        return new ResponseHeaderExclusion
        {
            ApiSpecificationId = apiSpecificationId,
            HeaderComponentId = headerComponentId,
            Reason = reason?.Trim(),
        };
    }

    /// <summary>Project-scoped exclusion — excludes this header from all endpoints of all specs in the project.</summary>
    public static ResponseHeaderExclusion CreateForProject(
        long projectId,
        long headerComponentId,
        string? reason = null)
    {
        // Zero or negative IDs throw ArgumentOutOfRangeException.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(projectId);

        return new ResponseHeaderExclusion
        {
            ProjectId = projectId,
            HeaderComponentId = headerComponentId,
            Reason = reason?.Trim(),
        };
    }
}
