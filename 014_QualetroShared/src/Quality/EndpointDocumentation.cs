namespace Qualetro.Shared.Quality;

/// <summary>
/// Whether a single endpoint definition is documented to the standard the
/// pipeline's documentation gate expects — which pieces it is missing.
/// </summary>
/// <remarks>
/// Deliberately an OpenAPI-*shaped* model (summary, description, response
/// schema, examples) rather than a reference to a concrete OpenAPI library's
/// type: this is the metric layer, and it must not know — or care — which
/// specification library the sibling documentation agent eventually uses.
/// The pipeline's own assessment step builds one of these per endpoint from
/// whatever it actually inspected, and hands the collection to
/// <see cref="DocumentationCoverage.Score"/>.
/// </remarks>
public readonly record struct EndpointDocFacts(
    bool HasSummary,
    bool HasDescription,
    bool HasResponseSchema,
    bool HasExample);

/// <summary>
/// Deterministic, repeatable measures of how well a module is documented and
/// how much of the repository-learned style guide its files comply with.
///
/// <para>
/// Both measures here are <b>pure functions over already-extracted facts</b>, not a
/// second artifact scan. The pipeline's assessment step walks the produced artifacts
/// exactly once, into the <see cref="EndpointDocFacts"/> / per-file
/// <see cref="FileComplianceFacts"/> models, and these scorers turn those facts into
/// a 0–100 number. That keeps this class unit-testable with inline fixtures — no file
/// system, no generated module, no LLM — and keeps the knowledge of *what counts as
/// documented* in exactly one place (here), so the scorer cannot silently drift from
/// the extractor.
/// </para>
/// <para>
/// A 0–100 scale is kept even though the pipeline applies its thresholds through the
/// shared <see cref="ScoreDirection"/> helpers: every score threshold authored by this
/// pipeline is higher-is-better, and a percentage is the readable form for both a
/// quality gate and a report card.
/// </para>
/// </summary>
public static class DocumentationCoverage
{
    /// <summary>
    /// Scores how thoroughly a module's endpoints are documented.
    /// </summary>
    /// <remarks>
    /// Every endpoint owes four pieces of documentation — <b>summary</b>,
    /// <b>description</b>, <b>response schema</b>, <b>example</b> — and the score is
    /// simply the share of <i>pieces</i> present across the module, not the share of
    /// endpoints that are fully documented. An endpoint with a summary but nothing else
    /// contributes 1/4, not 0, so one undocumented detail elsewhere cannot hide that
    /// every other endpoint is done. An <b>empty</b> module scores <b>100</b>: a module
    /// with no endpoints has no documentation obligations to fail, and zero here would
    /// mark a model-only or service-only module as broken when it is simply out of
    /// scope for this metric.
    /// </remarks>
    /// <param name="endpoints">The endpoints the pipeline's assessment step found in the
    /// module's produced artifacts, one <see cref="EndpointDocFacts"/> per endpoint.</param>
    /// <returns>A score in <c>[0, 100]</c>.</returns>
    public static int Score(IReadOnlyCollection<EndpointDocFacts> endpoints)
    {
        // An empty collection short-circuits here, which also keeps the division below from being
        // zero over zero.
        if (endpoints.Count == 0)
        {
            return 100;
        }

        // Four pieces per endpoint; a module of 3 endpoints owes 12 pieces. This overflows int
        // only for collections far beyond any realistic endpoint count.
        int totalPieces = endpoints.Count * 4;
        int presentPieces = 0;
        foreach (var endpoint in endpoints)
        {
            // Each flag counts independently, so a partially documented endpoint still earns
            // credit for what it has.
            if (endpoint.HasSummary) presentPieces++;
            if (endpoint.HasDescription) presentPieces++;
            if (endpoint.HasResponseSchema) presentPieces++;
            if (endpoint.HasExample) presentPieces++;
        }

        // Math.Round uses banker's rounding by default: 5 of 8 pieces gives 62.5, which rounds to
        // 62, not 63. Likewise 1 of 8 gives 12.5, which rounds to 12.
        return (int)Math.Round(presentPieces / (double)totalPieces * 100);
    }
}

/// <summary>
/// Scores how much of the repository-learned style guide a set of generated files
/// actually complies with, given the severity tally a style-guide validation produced.
/// </summary>
/// <remarks>
/// Kept a pure arithmetic function over counts rather than over the validator's own
/// types, so this project does not have to reference the pipeline project — the
/// pipeline's validation step already exposes the three tallies as flat view properties,
/// which is the contract this signature mirrors.
/// </remarks>
public static class StyleGuideCompliance
{
    /// <summary>
    /// Collapses a severity tally into a single 0–100 compliance score.
    /// </summary>
    /// <remarks>
    /// Weighted, not averaged: an <b>error</b> is a definite, structurally-identifiable
    /// style break (a missing doc comment, a non-async service method, a missing
    /// response attribute) and weighted far above a <b>warning</b> (a softer style deviation), which in turn
    /// dwarfs an <b>info</b> note (an observation, not a problem). A file with
    /// no findings at all is fully compliant ⇒ 100; every error deducts heavily, so
    /// even a single error drags a file or module below a conventional pass line.
    /// The exact weights are a calibration constant, not a learned model.
    /// </remarks>
    /// <param name="errorCount">Count of error-severity findings.</param>
    /// <param name="warningCount">Count of warning-severity findings.</param>
    /// <param name="infoCount">Count of info-severity findings.</param>
    /// <returns>A score in <c>[0, 100]</c>; <c>100</c> when all counts are zero.</returns>
    public static int Score(int errorCount, int warningCount, int infoCount)
    {
        // Worked example: 3 errors, 4 warnings and 5 infos deduct 6 + 2 + 0.5 = 8.5, giving 91.5,
        // which rounds to 92 under banker's rounding. Negative counts would add to the score, and
        // the clamp caps the result at 100.
        double deduction = (errorCount * 2.0) + (warningCount * 0.5) + (infoCount * 0.1);
        // The clamp keeps the result in [0, 100] however many findings there are; 50 or more
        // errors alone reach 0. Rounding happens after clamping, so the cast to int never sees a
        // value outside that range.
        return (int)Math.Round(Math.Clamp(100d - deduction, 0d, 100d));
    }
}
