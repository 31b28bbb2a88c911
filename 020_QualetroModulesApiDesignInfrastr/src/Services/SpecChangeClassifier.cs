/*
 * Turns a comparison of two spec versions into a classified change report. ClassifyAsync builds a
 * CompareVersionsQuery from its arguments, runs it through the injected handler to get the raw
 * diff, and passes that diff to BreakingChangeAnalyzer. It then maps each analyzed change's
 * classification and target enums to lowercase string labels. The result joins the diff's
 * versions, summary and endpoint and schema change lists with the analyzer's counts.
 */
using Qualetro.Modules.ApiDesign.Application.Queries.CompareVersions;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.BreakingChanges;
using MediatR;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

public class SpecChangeClassifier : ISpecChangeClassifier
{
    private readonly IRequestHandler<CompareVersionsQuery, VersionDiffResultDto> _compareHandler;
    private readonly BreakingChangeAnalyzer _analyzer;

    public SpecChangeClassifier(
        IRequestHandler<CompareVersionsQuery, VersionDiffResultDto> compareHandler,
        BreakingChangeAnalyzer analyzer)
    {
        _compareHandler = compareHandler;
        _analyzer = analyzer;
    }

    public async Task<VersionComparisonResultDto> ClassifyAsync(
        long organizationId,
        Guid projectPublicId,
        Guid specPublicId,
        Guid? sourceVersionPublicId,
        Guid targetVersionPublicId,
        long actorUserId,
        CancellationToken cancellationToken = default)
    {
        var query = new CompareVersionsQuery(
            organizationId,
            projectPublicId,
            specPublicId,
            sourceVersionPublicId,
            targetVersionPublicId,
            actorUserId);

        // Calling Handle directly skips any MediatR pipeline behaviors registered for this query.
        // The token is passed on so cancellation reaches the comparison.
        var diff = await _compareHandler.Handle(query, cancellationToken);
        var analysis = _analyzer.Analyze(diff);

        // Enum values outside the listed cases fall back to "nonBreaking" and "metadata", so a new
        // enum member is reported under those labels instead of failing.
        var classifiedChanges = analysis.Changes.Select(c => new ClassifiedChangeDto(
            Classification: c.Classification switch
            {
                ChangeClassification.Breaking => "breaking",
                ChangeClassification.NonBreaking => "nonBreaking",
                ChangeClassification.Deprecated => "deprecated",
                _ => "nonBreaking"
            },
            RuleId: c.RuleId,
            Target: c.Target switch
            {
                DiffTarget.Endpoint => "endpoint",
                DiffTarget.Parameter => "parameter",
                DiffTarget.Schema => "schema",
                DiffTarget.Response => "response",
                DiffTarget.Metadata => "metadata",
                _ => "metadata"
            },
            Description: c.Description,
            AffectedEntity: c.AffectedEntity,
            MigrationHint: c.MigrationHint)).ToList();

        // The three counts come from the analysis, not from the mapped list, so they are not
        // recounted after the fallback labels above.
        return new VersionComparisonResultDto(
            SourceVersion: diff.SourceVersion,
            TargetVersion: diff.TargetVersion,
            DiffSummary: diff.Summary,
            BreakingCount: analysis.BreakingCount,
            NonBreakingCount: analysis.NonBreakingCount,
            DeprecatedCount: analysis.DeprecatedCount,
            ClassifiedChanges: classifiedChanges,
            EndpointChanges: diff.EndpointChanges,
            SchemaChanges: diff.SchemaChanges);
    }
}
