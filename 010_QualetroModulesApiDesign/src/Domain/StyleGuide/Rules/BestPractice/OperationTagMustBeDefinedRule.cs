/*
 * Warns when an endpoint's tags, stored as a JSON string array, name a tag that is missing from
 * the specification's tag list. Names are compared case-insensitively, and one violation is
 * produced per undefined entry.
 */
using System.Text.Json;
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide.Rules.BestPractice;

public class OperationTagMustBeDefinedRule : EndpointRule
{
    public override string Id => "operation-tag-must-be-defined";
    public override string Name => "Operation tags must be defined";
    public override string Description => "Tags used on operations must be defined in the specification's global tags list.";
    public override RuleCategory Category => RuleCategory.BestPractice;
    public override RuleSeverity DefaultSeverity => RuleSeverity.Warning;

    protected override IEnumerable<Violation> ValidateEndpoint(Entities.Endpoint endpoint, ValidationContext context)
    {
        if (string.IsNullOrWhiteSpace(endpoint.Tags))
            yield break;

        // If the specification defines no tags at all, nothing is reported, so specs without a tag
        // list don't get a warning for every tag they use.
        if (context.EndpointTags.Count == 0)
            yield break;

        // "Users" on an endpoint matches a defined tag "users". The set is rebuilt on every
        // endpoint call.
        var definedTags = context.EndpointTags.Select(t => t.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

        string[]? endpointTags;
        // Tags that aren't a valid JSON string array make the endpoint be skipped silently rather
        // than failing validation.
        try
        {
            endpointTags = JsonSerializer.Deserialize<string[]>(endpoint.Tags);
        }
        catch
        {
            yield break;
        }

        // The JSON literal null deserializes to null and is skipped as well.
        if (endpointTags is null)
            yield break;

        // A tag repeated in the endpoint's array is reported once per occurrence.
        foreach (var tag in endpointTags)
        {
            if (!definedTags.Contains(tag))
            {
                yield return CreateViolation(endpoint,
                    $"Tag '{tag}' is used but not defined in the specification's tags.");
            }
        }
    }
}
