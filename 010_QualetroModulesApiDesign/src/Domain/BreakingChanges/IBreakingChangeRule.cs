namespace Qualetro.Modules.ApiDesign.Domain.BreakingChanges;

/// <summary>
/// One breaking-change check; Evaluate may yield zero or more classified changes per context.
/// </summary>
public interface IBreakingChangeRule
{
    string RuleId { get; }

    string Description { get; }

    /// <summary>
    /// The semantic target this rule validates (Endpoint, Parameter, Schema, Response, Metadata).
    /// </summary>
    DiffTarget Target { get; }

    IEnumerable<ClassifiedChange> Evaluate(DiffAnalysisContext context);
}
