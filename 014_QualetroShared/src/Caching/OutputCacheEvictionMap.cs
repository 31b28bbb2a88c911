using System.Reflection;
using Qualetro.Shared.CQRS;

namespace Qualetro.Shared.Caching;

/// <summary>
/// Maps each mutating CQRS command to the lowercase output-cache tag(s) that must be
/// evicted for it. This is the single declarative eviction map for commands.
/// </summary>
public static class OutputCacheEvictionMap
{
    /// <summary>
    /// Full FQN → explicit tag set. Ordinal, case-sensitive match on
    /// <see cref="Type.FullName"/>.
    /// </summary>
    private static readonly Dictionary<string, string[]> Overrides = new(StringComparer.Ordinal)
    {
        // apidesign:
        ["Qualetro.Modules.ApiDesign.Application.Commands.CalculateGovernanceScore.CalculateGovernanceScoreCommand"]
            = ["governance"],
        ["Qualetro.Modules.ApiDesign.Application.Commands.ResolveGovernanceAlert.ResolveGovernanceAlertCommand"]
            = ["governance"],
        ["Qualetro.Modules.ApiDesign.Application.Commands.PublishSpecVersion.PublishSpecVersionCommand"]
            = ["apidesign", "public-docs", "docs-hub"],
        ["Qualetro.Modules.ApiDesign.Application.Commands.UnpublishSpecVersion.UnpublishSpecVersionCommand"]
            = ["apidesign", "public-docs", "docs-hub"],
        ["Qualetro.Modules.ApiDesign.Application.Commands.DeprecateSpecVersion.DeprecateSpecVersionCommand"]
            = ["apidesign", "public-docs", "docs-hub"],
        ["Qualetro.Modules.ApiDesign.Application.Commands.UpdateDocSettings.UpdateDocSettingsCommand"]
            = ["apidesign", "public-docs", "docs-hub"],
        ["Qualetro.Modules.Projects.Application.Commands.DeleteProject.DeleteProjectCommand"]
            = ["dashboard", "apidesign", "documentation", "governance", "public-docs", "docs-hub"],

        ["Qualetro.Modules.ApiDesign.Application.Commands.DeleteApiSpec.DeleteApiSpecCommand"]
            = ["apidesign", "public-docs", "docs-hub", "governance"],
        ["Qualetro.Modules.ApiDesign.Application.Commands.DeleteSpecVersion.DeleteSpecVersionCommand"]
            = ["apidesign", "public-docs", "docs-hub"],
    };

    /// <summary>
    /// Namespace-prefix → default tag(s) per module. Only commands NOT in
    /// <see cref="Overrides"/> use it.
    /// </summary>
    private static readonly (string Prefix, string[] Tags)[] ModuleDefaults =
    [
        ("Qualetro.Modules.ApiDesign.", ["apidesign"]),
        ("Qualetro.Modules.Documentation.", ["documentation"]),
        ("Qualetro.Modules.Projects.", ["dashboard"]),
    ];

    /// <summary>
    /// One shared empty array is returned for every no-tag case, so callers must not change what
    /// they get back.
    /// </summary>
    private static readonly string[] None = [];

    /// <summary>Full FQNs that have an explicit <see cref="Overrides"/> entry.</summary>
    public static IReadOnlyCollection<string> OverriddenRequestTypeNames => Overrides.Keys;

    /// <summary>Module namespace prefixes that have a <see cref="ModuleDefaults"/> entry.</summary>
    public static IReadOnlyList<string> ModulePrefixes =>
        ModuleDefaults.Select(m => m.Prefix).ToList();

    /// <summary>
    /// The union of every tag this map can produce, from both the overrides and the
    /// module defaults.
    /// </summary>
    public static IReadOnlySet<string> ProducibleTags =>
        Overrides.Values
            .Concat(ModuleDefaults.Select(m => m.Tags))
            .SelectMany(tags => tags)
            .ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// The tag(s) for a Type OBJECT — never a string literal. Explicit override first; then
    /// the command's full name matched against module defaults (ordinal prefix match);
    /// finally an empty array for a command with no entry. A type that is not a command
    /// also yields an empty array; a null <paramref name="requestType"/> throws.
    /// </summary>
    public static IReadOnlyList<string> TagsFor(Type requestType)
    {
        ArgumentNullException.ThrowIfNull(requestType);

        // Only types that implement ICommand or a closed ICommand<> get tags, so queries never
        // cause eviction.
        if (!IsCommand(requestType))
            return None;

        var requestTypeName = requestType.FullName;
        // FullName can be null, for example on an open generic parameter. Such types get no tags.
        if (requestTypeName is null)
            return None;

        // An override replaces the module default rather than adding to it. For example,
        // DeleteApiSpecCommand yields four tags, and "apidesign" is among them only because the
        // override lists it.
        if (Overrides.TryGetValue(requestTypeName, out var overrideTags))
            return overrideTags;

        // The first matching prefix wins. The trailing dot stops a prefix from matching a longer
        // module name that starts the same way.
        foreach (var (prefix, tags) in ModuleDefaults)
        {
            if (requestTypeName.StartsWith(prefix, StringComparison.Ordinal))
                return tags;
        }

        // A command outside every listed module evicts nothing.
        return None;
    }

    private static bool IsCommand(Type requestType) =>
        typeof(ICommand).IsAssignableFrom(requestType)
        || requestType.GetInterfaces().Any(i =>
            i.IsGenericType && i.GetGenericTypeDefinition() == typeof(ICommand<>));
}
