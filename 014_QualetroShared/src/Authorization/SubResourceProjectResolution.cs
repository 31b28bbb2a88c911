using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Shared.Authorization;

/// <summary>
/// Reads the sub-resource id of a <see cref="RequireProjectAccessViaAttribute"/> request and picks
/// the resolver declared for its resource kind. A request or registration that cannot be served is
/// a definition error, never a silent pass.
/// </summary>
public static class SubResourceProjectResolution
{
    /// <summary>
    /// The value of the request's <paramref name="idPropertyName"/> property, which must be a
    /// <see cref="Guid"/> (or <see cref="Nullable{Guid}"/>; null yields <see cref="Guid.Empty"/>,
    /// which resolves to no project).
    /// </summary>
    public static Guid GetSubResourceId(object request, Type requestType, string idPropertyName)
    {
        var property = requestType.GetProperty(idPropertyName, BindingFlags.Public | BindingFlags.Instance);
        if (property is null || (property.PropertyType != typeof(Guid) && property.PropertyType != typeof(Guid?)))
        {
            throw new UnauthorizedRequestDefinitionException(
                $"{requestType.Name} has [RequireProjectAccessVia] naming '{idPropertyName}', " +
                $"which is not a public Guid property of the request.");
        }

        return property.GetValue(request) as Guid? ?? Guid.Empty;
    }

    /// <summary>
    /// The single registered <see cref="ISubResourceProjectResolver"/> whose
    /// <see cref="ResolvesProjectResourceAttribute"/> lists <paramref name="resource"/>.
    /// </summary>
    public static ISubResourceProjectResolver SelectResolver(
        IServiceProvider serviceProvider, ProjectScopedResource resource, Type requestType)
    {
        var matches = serviceProvider.GetServices<ISubResourceProjectResolver>()
            .Where(r => r.GetType().GetCustomAttribute<ResolvesProjectResourceAttribute>()?.Resources.Contains(resource) == true)
            .ToList();

        return matches.Count switch
        {
            1 => matches[0],
            0 => throw new UnauthorizedRequestDefinitionException(
                $"{requestType.Name} needs a project resolver for {resource}, but none is registered."),
            _ => throw new UnauthorizedRequestDefinitionException(
                $"{requestType.Name}: more than one project resolver is registered for {resource}."),
        };
    }
}
