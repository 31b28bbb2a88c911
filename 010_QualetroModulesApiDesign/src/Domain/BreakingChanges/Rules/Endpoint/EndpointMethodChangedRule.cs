/*
 * Detects HTTP method changes by pairing removed and added endpoint entries that share a path and
 * a non-empty operationId but differ in method. Each removed entry is checked against the added
 * list and yields at most one Breaking change, keyed by the old method and path. The removed and
 * added entries themselves still reach other endpoint rules.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using System.Linq;

namespace Qualetro.Modules.ApiDesign.Domain.BreakingChanges.Rules.Endpoint;
public class EndpointMethodChangedRule : IBreakingChangeRule
{
    public string RuleId => "endpoint-method-changed";
    public string Description => "Changing an endpoint's HTTP method breaks existing clients";
    public DiffTarget Target => DiffTarget.Endpoint;

    public IEnumerable<ClassifiedChange> Evaluate(DiffAnalysisContext context)
    {
        // An endpoint method change appears as a Removed endpoint and an Added endpoint with the same path and operationId
        var removed = context.EndpointChanges.Where(e => e.ChangeType == DiffChangeType.Removed && !string.IsNullOrEmpty(e.Source?.OperationId)).ToList();
        // Entries with an empty or missing operationId are left out of both lists, so they are
        // never paired.
        var added = context.EndpointChanges.Where(e => e.ChangeType == DiffChangeType.Added && !string.IsNullOrEmpty(e.Target?.OperationId)).ToList();

        foreach (var rem in removed)
        {
            // Only the first qualifying added entry is used. For example, removed GET /items
            // (operationId listItems) and added POST /items (operationId listItems) yield "GET
            // /items → POST /items".
            var match = added.FirstOrDefault(a => 
                a.Target!.Path == rem.Source!.Path && 
                a.Target.OperationId == rem.Source.OperationId &&
                a.Target.Method != rem.Source.Method);

            if (match != null)
            {
                yield return new ClassifiedChange(
                    ChangeClassification.Breaking,
                    RuleId,
                    Target,
                    $"Endpoint HTTP method changed: {rem.Source!.Method} {rem.Source.Path} → {match.Target!.Method} {match.Target.Path}.",
                    $"{rem.Source!.Method} {rem.Source.Path}",
                    $"Update client to use {match.Target!.Method} instead of {rem.Source.Method} for {rem.Source.Path}.");
            }
        }
    }
}
