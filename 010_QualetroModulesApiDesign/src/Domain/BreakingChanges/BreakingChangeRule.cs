/*
 * Two base classes turn a whole-diff rule check into a per-entry check. Each class's Evaluate
 * walks one list of the DiffAnalysisContext, endpoint changes or schema changes, and flattens what
 * the subclass returns for each entry. CreateChange fills in the rule's RuleId and its fixed
 * Target, so subclasses supply only the classification, text, entity and hint.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;

namespace Qualetro.Modules.ApiDesign.Domain.BreakingChanges;

public abstract class EndpointBreakingChangeRule : IBreakingChangeRule
{
    public abstract string RuleId { get; }
    public abstract string Description { get; }
    public DiffTarget Target => DiffTarget.Endpoint;

    public virtual IEnumerable<ClassifiedChange> Evaluate(DiffAnalysisContext context)
    {
        // SelectMany is deferred, so no entry is evaluated until the caller enumerates the result.
        // Being virtual, Evaluate can be overridden by a rule that needs more than one entry at a
        // time.
        return context.EndpointChanges.SelectMany(e => EvaluateEndpoint(e, context));
    }

    protected abstract IEnumerable<ClassifiedChange> EvaluateEndpoint(EndpointDiffEntry entry, DiffAnalysisContext context);

    protected ClassifiedChange CreateChange(ChangeClassification classification, string description, string? affectedEntity = null, string? migrationHint = null)
    {
        return new ClassifiedChange(classification, RuleId, Target, description, affectedEntity, migrationHint);
    }
}

public abstract class SchemaBreakingChangeRule : IBreakingChangeRule
{
    public abstract string RuleId { get; }
    public abstract string Description { get; }
    public DiffTarget Target => DiffTarget.Schema;

    public virtual IEnumerable<ClassifiedChange> Evaluate(DiffAnalysisContext context)
    {
        return context.SchemaChanges.SelectMany(s => EvaluateSchema(s, context));
    }

    protected abstract IEnumerable<ClassifiedChange> EvaluateSchema(SchemaDiffEntry entry, DiffAnalysisContext context);

    protected ClassifiedChange CreateChange(ChangeClassification classification, string description, string? affectedEntity = null, string? migrationHint = null)
    {
        return new ClassifiedChange(classification, RuleId, Target, description, affectedEntity, migrationHint);
    }
}
