/*
 * Wraps one diff for rule evaluation. The shortcut properties read the wrapped diff's members on
 * each access rather than copying them.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;

namespace Qualetro.Modules.ApiDesign.Domain.BreakingChanges;

public class DiffAnalysisContext
{
    public VersionDiffResultDto Diff { get; }

    public DiffAnalysisContext(VersionDiffResultDto diff)
    {
        Diff = diff;
    }

    public IReadOnlyList<EndpointDiffEntry> EndpointChanges => Diff.EndpointChanges;
    public IReadOnlyList<SchemaDiffEntry> SchemaChanges => Diff.SchemaChanges;
    public DiffSummary Summary => Diff.Summary;
}
