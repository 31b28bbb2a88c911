/*
 * Detects endpoint path changes by pairing removed and added entries that share a method and a
 * non-empty operationId but differ in path. Each removed entry yields at most one Breaking change,
 * keyed by its old method and path. A pair that differs in both method and path matches neither
 * this rule nor the method-change rule, because each requires the other key to be equal.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using System.Linq;

namespace Qualetro.Modules.ApiDesign.Domain.BreakingChanges.Rules.Endpoint;
public class EndpointPathChangedRule : IBreakingChangeRule
{
    public string RuleId => "endpoint-path-changed";
    public string Description => "Changing an endpoint's path breaks existing clients";
    public DiffTarget Target => DiffTarget.Endpoint;

    public IEnumerable<ClassifiedChange> Evaluate(DiffAnalysisContext context)
    {
        // An endpoint path change appears as a Removed endpoint and an Added endpoint with the same method and operationId
        var removed = context.EndpointChanges.Where(e => e.ChangeType == DiffChangeType.Removed && !string.IsNullOrEmpty(e.Source?.OperationId)).ToList();
        // Entries with an empty or missing operationId are dropped from both lists and cannot be
        // paired.
        var added = context.EndpointChanges.Where(e => e.ChangeType == DiffChangeType.Added && !string.IsNullOrEmpty(e.Target?.OperationId)).ToList();

        foreach (var rem in removed)
        {
            // The first qualifying added entry wins. For example, removed GET /users (getUsers)
            // and added GET /v2/users (getUsers) yield "Update client URLs from '/users' to
            // '/v2/users'".
            var match = added.FirstOrDefault(a => 
                a.Target!.Method == rem.Source!.Method && 
                a.Target.OperationId == rem.Source.OperationId &&
                a.Target.Path != rem.Source.Path);

            if (match != null)
            {
                yield return new ClassifiedChange(
                    ChangeClassification.Breaking,
                    RuleId,
                    Target,
                    $"Endpoint path changed: {rem.Source!.Method} {rem.Source.Path} → {match.Target!.Path}.",
                    $"{rem.Source!.Method} {rem.Source.Path}",
                    $"Update client URLs from '{rem.Source.Path}' to '{match.Target!.Path}'.");
            }
        }
    }
}
