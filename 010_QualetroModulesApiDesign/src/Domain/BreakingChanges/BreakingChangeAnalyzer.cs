/*
 * Runs every supplied rule against one diff and tallies the results. The diff is wrapped once in a
 * DiffAnalysisContext, each rule in constructor order appends its ClassifiedChange entries to one
 * list, and that list is then counted by exact match on each of the three classifications.
 */
using Qualetro.Modules.ApiDesign.Domain.BreakingChanges;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;

namespace Qualetro.Modules.ApiDesign.Domain.BreakingChanges;

public class BreakingChangeAnalyzer
{
    private readonly IReadOnlyList<IBreakingChangeRule> _rules;

    public BreakingChangeAnalyzer(IEnumerable<IBreakingChangeRule> rules)
    {
        // Copying once means the source sequence is enumerated only here, so later changes to it
        // have no effect.
        _rules = rules.ToList().AsReadOnly();
    }

    public BreakingChangeAnalysisResult Analyze(VersionDiffResultDto diff)
    {
        var context = new DiffAnalysisContext(diff);
        var classifiedChanges = new List<ClassifiedChange>();
        
        foreach (var rule in _rules)
        {
            // AddRange enumerates a rule's deferred results at once, so all rule work happens
            // inside this loop.
            classifiedChanges.AddRange(rule.Evaluate(context));
        }

        int breaking = classifiedChanges.Count(c => c.Classification == ChangeClassification.Breaking);
        int nonBreaking = classifiedChanges.Count(c => c.Classification == ChangeClassification.NonBreaking);
        int deprecated = classifiedChanges.Count(c => c.Classification == ChangeClassification.Deprecated);

        return new BreakingChangeAnalysisResult(classifiedChanges, breaking, nonBreaking, deprecated);
    }
}
