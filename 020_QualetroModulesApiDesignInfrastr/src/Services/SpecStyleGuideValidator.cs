/*
 * Loads a specification's endpoints, schemas, security schemes, tags and non-deleted versions
 * read-only. It then checks them against the registry's rules plus the organization's enabled
 * custom rules. Organization and project style guide configs are resolved into per-rule severity
 * and naming-convention maps, which go to the engine in one context together with the loaded data.
 * An organization config that exists but is disabled returns an empty result before project
 * settings or custom rules are read.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.StyleGuide;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

public class SpecStyleGuideValidator
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly StyleGuideRuleRegistry _registry;

    public SpecStyleGuideValidator(ApiDesignDbContext dbContext, StyleGuideRuleRegistry registry)
    {
        _dbContext = dbContext;
        _registry = registry;
    }

    public async virtual Task<SpecValidationResult> ValidateAsync(ApiSpecification spec, long projectId, long organizationId, CancellationToken cancellationToken)
    {
        // AsSplitQuery sends a separate query for each included collection, so the four includes
        // don't multiply rows in one joined result. AsNoTracking suits this method because nothing
        // here is saved.
        List<Endpoint> endpoints = (await _dbContext.Endpoints
            .AsNoTracking()
            .Include(e => e.Parameters)
            .Include(e => e.Responses)
            .Include(e => e.RequestBody)
            .Include(e => e.SecuritySchemes)
            .Where(e => e.ApiSpecificationId == spec.Id)
            .AsSplitQuery()
            .ToListAsync(cancellationToken));
        List<Schema> schemas = (await _dbContext.Schemas
            .AsNoTracking()
            .Where(s => s.ApiSpecificationId == spec.Id)
            .ToListAsync(cancellationToken));
        List<SecuritySchemeComponent> securitySchemes = (await _dbContext.SecuritySchemeComponents
            .AsNoTracking()
            .Where(s => s.ApiSpecificationId == spec.Id)
            .ToListAsync(cancellationToken));
        List<EndpointTag> endpointTags = (await _dbContext.EndpointTags
            .AsNoTracking()
            .Where(t => t.ApiSpecificationId == spec.Id)
            .ToListAsync(cancellationToken));
        // Soft-deleted versions are filtered out, so rules see only live versions.
        List<SpecVersion> specVersions = (await _dbContext.SpecVersions
            .AsNoTracking()
            .Where(v => v.ApiSpecificationId == spec.Id && !v.IsDeleted)
            .ToListAsync(cancellationToken));
        OrgStyleGuideConfig? orgConfig = (await _dbContext.OrgStyleGuideConfigs
            .AsNoTracking()
            .Include(c => c.RuleOverrides)
            .FirstOrDefaultAsync(c => c.OrganizationId == organizationId, cancellationToken));
        // A missing organization config does not stop validation. Only an existing config with
        // IsEnabled false returns an empty report and an empty custom rule list.
        if (orgConfig != null && !orgConfig.IsEnabled)
        {
            return new SpecValidationResult(new ValidationReport(Array.Empty<Violation>()), Array.Empty<IStyleGuideRule>());
        }
        ProjectStyleGuideConfig? projectConfig = (await _dbContext.ProjectStyleGuideConfigs
            .AsNoTracking()
            .Include(c => c.RuleOverrides)
            .FirstOrDefaultAsync(c => c.ProjectId == projectId, cancellationToken));
        List<OrgCustomStyleGuideRule> orgCustomRules = (await _dbContext.OrgCustomStyleGuideRules
            .AsNoTracking()
            .Where(r => r.OrganizationId == organizationId && r.IsEnabled)
            .ToListAsync(cancellationToken));
        // Each enabled custom rule row is wrapped so the engine can run it like a registry rule.
        List<IStyleGuideRule> customRules = (from r in orgCustomRules
            select new DynamicCustomRule(r)).Cast<IStyleGuideRule>().ToList();
        // Registry rules come first, followed by the custom rules.
        List<IStyleGuideRule> allRules = _registry.GetAllRules().Concat(customRules).ToList();
        // Both maps are keyed by string and built from the same rule list and the two configs,
        // either of which may be null.
        Dictionary<string, RuleSeverity> effectiveOverrides = StyleGuideRuleSeverityResolver.BuildEffectiveOverrides(allRules, orgConfig, projectConfig);
        Dictionary<string, NamingConvention> effectiveNamingConventions = StyleGuideRuleSeverityResolver.BuildEffectiveNamingConventions(allRules, orgConfig, projectConfig);
        ValidationContext context = new ValidationContext(spec, endpoints, schemas, securitySchemes, endpointTags, effectiveOverrides, specVersions, effectiveNamingConventions);
        StyleGuideEngine engine = new StyleGuideEngine(allRules);
        ValidationReport report = engine.Validate(context);
        // Only the custom rules are returned with the report, not the registry ones.
        return new SpecValidationResult(report, customRules);
    }
}
