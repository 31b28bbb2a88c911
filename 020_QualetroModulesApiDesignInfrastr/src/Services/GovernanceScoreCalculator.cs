using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Governance;
using Qualetro.Modules.ApiDesign.Domain.StyleGuide;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Shared.Quality;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

/// <summary>
/// Computes the governance score for an API specification by analyzing
/// style guide compliance, documentation coverage, security coverage,
/// and consistency across endpoints. Architecture health is delegated to
/// <see cref="IGovernanceScoreProvider"/> implementations supplied by other
/// modules (best-effort — when no provider is registered or none returns a
/// value, the heuristic 100 is used).
/// </summary>
public class GovernanceScoreCalculator : IGovernanceScoreCalculator
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly SpecStyleGuideValidator _validator;
    private readonly IEnumerable<IGovernanceScoreProvider> _providers;
    private readonly ILogger<GovernanceScoreCalculator> _logger;

    private const double StyleGuideWeight = 0.25;
    private const double DocumentationWeight = 0.20;
    private const double SecurityWeight = 0.20;
    private const double ConsistencyWeight = 0.20;
    private const double ArchitectureHealthWeight = 0.15;

    public GovernanceScoreCalculator(
        ApiDesignDbContext dbContext,
        SpecStyleGuideValidator validator,
        IEnumerable<IGovernanceScoreProvider> providers,
        ILogger<GovernanceScoreCalculator> logger)
    {
        _dbContext = dbContext;
        _validator = validator;
        _providers = providers;
        _logger = logger;
    }

    public async Task<GovernanceSnapshot> CalculateAsync(
        long apiSpecificationId,
        long? specVersionId = null,
        long? organizationId = null,
        CancellationToken cancellationToken = default)
    {
        // 1. Load spec
        var spec = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.Id == apiSpecificationId && !s.IsDeleted, cancellationToken)
            ?? throw new InvalidOperationException($"API specification {apiSpecificationId} not found.");

        // 2. Load endpoints with navigations
        var endpointsQuery = _dbContext.Endpoints
            .AsNoTracking()
            .AsSplitQuery()
            .Include(e => e.Parameters.Where(p => !p.IsDeleted))
            .Include(e => e.Responses.Where(r => !r.IsDeleted))
            .Include(e => e.RequestBody)
            .Include(e => e.SecuritySchemes.Where(s => !s.IsDeleted))
            .Where(e => e.ApiSpecificationId == apiSpecificationId && !e.IsDeleted);

        if (specVersionId.HasValue)
        {
            // Without a version id, endpoints from every version of the specification are scored
            // together.
            endpointsQuery = endpointsQuery.Where(e => e.SpecVersionId == specVersionId.Value);
        }

        var endpoints = await endpointsQuery.ToListAsync(cancellationToken);

        // 3. Load schemas
        var schemasQuery = _dbContext.Schemas
            .AsNoTracking()
            .Where(s => s.ApiSpecificationId == apiSpecificationId && !s.IsDeleted);

        if (specVersionId.HasValue)
        {
            // The same version filter is applied as for endpoints, so that schemas and endpoints
            // describe one version.
            schemasQuery = schemasQuery.Where(s => s.SpecVersionId == specVersionId.Value);
        }

        var schemas = await schemasQuery.ToListAsync(cancellationToken);

        // 4. Load security schemes (spec-level)
        var securitySchemes = await _dbContext.SecuritySchemeComponents
            .AsNoTracking()
            .Where(s => s.ApiSpecificationId == apiSpecificationId && !s.IsDeleted)
            .ToListAsync(cancellationToken);

        // 5. Calculate each component
        var (styleGuideScore, report) = await CalculateStyleGuideScoreAsync(spec, spec.OrganizationId, cancellationToken);
        // These are computed before the providers are consulted, so the heuristic security score
        // is the fallback value.
        var documentationScore = CalculateDocumentationScore(endpoints);
        var securityScore = CalculateSecurityScore(endpoints, schemas, securitySchemes);
        var consistencyScore = CalculateConsistencyScore(endpoints, schemas);

        // 5b. Security component may be sourced from a provider. The heuristic
        // above is used unless a provider returns a value.
        var securityProvider = _providers.FirstOrDefault(p =>
            string.Equals(p.ComponentKey, "security", StringComparison.OrdinalIgnoreCase));
        // Only the first registered provider whose key matches, ignoring case, is consulted.
        if (securityProvider is not null)
        {
            try
            {
                var providerScore = await securityProvider
                    .GetProjectScoreAsync(spec.ProjectId, cancellationToken)
                    .ConfigureAwait(false);
                // A null result from the provider keeps the heuristic score computed above.
                if (providerScore is { } s)
                    securityScore = s;
            }
            catch (Exception ex)
            {
                // Provider failures are logged and swallowed so that one module cannot stop the
                // snapshot from being produced.
                _logger.LogWarning(ex,
                    "IGovernanceScoreProvider 'security' failed for project {ProjectId} — using heuristic",
                    spec.ProjectId);
            }
        }

        // 5c. Architecture health — default 100 unless a provider returns a value.
        var architectureHealthScore = 100;
        var architectureProvider = _providers.FirstOrDefault(p =>
            string.Equals(p.ComponentKey, "architectureHealth", StringComparison.OrdinalIgnoreCase));
        if (architectureProvider is not null)
        {
            try
            {
                var providerScore = await architectureProvider
                    .GetProjectScoreAsync(spec.ProjectId, cancellationToken)
                    .ConfigureAwait(false);
                if (providerScore is { } a)
                    architectureHealthScore = a;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "IGovernanceScoreProvider 'architectureHealth' failed for project {ProjectId} — using heuristic",
                    spec.ProjectId);
            }
        }

        // 6. Check for org-level weight overrides
        var (sgWeight, docWeight, secWeight, conWeight, ahWeight) = (StyleGuideWeight, DocumentationWeight, SecurityWeight, ConsistencyWeight, ArchitectureHealthWeight);
        if (organizationId.HasValue)
        {
            var orgConfig = await _dbContext.OrgGovernanceConfigs
                .AsNoTracking()
                .FirstOrDefaultAsync(c => c.OrganizationId == organizationId.Value, cancellationToken);

            // Without a config row for the organization, the built-in defaults stay in force.
            if (orgConfig != null)
            {
                // Org weights are stored as percentages, so 25 becomes 0.25.
                sgWeight = orgConfig.StyleGuideWeight / 100.0;
                docWeight = orgConfig.DocumentationWeight / 100.0;
                secWeight = orgConfig.SecurityWeight / 100.0;
                conWeight = orgConfig.ConsistencyWeight / 100.0;
                ahWeight = orgConfig.ArchitectureHealthWeight / 100.0;
            }
        }

        // 7. Calculate weighted overall score
        var overallScore = (int)Math.Round(
            styleGuideScore * sgWeight
            + documentationScore * docWeight
            + securityScore * secWeight
            + consistencyScore * conWeight
            + architectureHealthScore * ahWeight);

        // 8. Build details JSON
        var detailsJson = BuildDetailsJson(report, documentationScore, securityScore, consistencyScore);

        // 9. Create snapshot
        var snapshot = GovernanceSnapshot.Create(
            apiSpecificationId,
            specVersionId,
            overallScore,
            styleGuideScore,
            documentationScore,
            securityScore,
            consistencyScore,
            violationErrorCount: report?.ErrorCount ?? 0,
            violationWarningCount: report?.WarningCount ?? 0,
            violationInfoCount: report?.InfoCount ?? 0,
            details: detailsJson,
            organizationId: spec.OrganizationId);
        return snapshot;
    }

    /// <summary>
    /// Runs the style guide validator and converts the report to a 0–100 score.
    /// </summary>
    private async Task<(int Score, ValidationReport? Report)> CalculateStyleGuideScoreAsync(
        ApiSpecification spec,
        long organizationId,
        CancellationToken cancellationToken)
    {
        try
        {
            var validation = await _validator.ValidateAsync(
                spec,
                spec.ProjectId,
                organizationId,
                cancellationToken);

            var report = validation.Report;

            // Shared style guide compliance formula.
            var score = StyleGuideCompliance.Score(report.ErrorCount, report.WarningCount, report.InfoCount);
            return (score, report);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Style guide validation failed for spec {SpecId}, defaulting to 0", spec.Id);
            // A validation failure yields a score of 0 and a null report. Because of that, the
            // snapshot counts become 0 and the details JSON becomes null.
            return (0, null);
        }
    }

    /// <summary>
    /// Documentation coverage: for each endpoint, check summary, description,
    /// response schemas, and response or request body examples.
    /// </summary>
    internal static int CalculateDocumentationScore(IReadOnlyList<Endpoint> endpoints)
    {
        // Shared documentation coverage formula.
        var facts = endpoints.Select(ep => new EndpointDocFacts(
            HasSummary: !string.IsNullOrWhiteSpace(ep.Summary),
            HasDescription: !string.IsNullOrWhiteSpace(ep.Description),
            HasResponseSchema: ep.Responses.Any(r => r.SchemaId.HasValue || !string.IsNullOrWhiteSpace(r.SchemaJson)),
            HasExample: ep.Responses.Any(r => !string.IsNullOrWhiteSpace(r.Example))
                || (ep.RequestBody != null && !string.IsNullOrWhiteSpace(ep.RequestBody.Example)))).ToList();
        return DocumentationCoverage.Score(facts);
    }

    /// <summary>
    /// Security coverage: endpoints with security,
    /// schemas with validation constraints,
    /// response schemas without sensitive fields.
    /// Score = (passed checks / total checks) * 100.
    /// </summary>
    internal static int CalculateSecurityScore(
        IReadOnlyList<Endpoint> endpoints,
        IReadOnlyList<Schema> schemas,
        IReadOnlyList<SecuritySchemeComponent> securitySchemes)
    {
        // With no endpoints the score is 100 even when schemas exist, because the schema and
        // response checks are never reached.
        if (endpoints.Count == 0)
            return 100;

        var totalChecks = 0;
        var passedChecks = 0;

        // 1. Endpoints with security schemes
        //    If spec-level security schemes exist, treat all endpoints as inheriting them.
        var endpointsWithSecurity = endpoints.Count(e => e.SecuritySchemes.Count > 0);
        // Any spec-level scheme at all marks every endpoint as covered, whether or not the
        // endpoint lists schemes of its own.
        var hasSpecLevelSecurity = securitySchemes.Count > 0;

        // Count this check: each endpoint contributes 1 check
        totalChecks += endpoints.Count;
        if (hasSpecLevelSecurity)
        {
            // Spec-level security means all endpoints are covered
            passedChecks += endpoints.Count;
        }
        else
        {
            passedChecks += endpointsWithSecurity;
        }

        // 2. Schemas with validation constraints
        if (schemas.Count > 0)
        {
            totalChecks += schemas.Count;
            foreach (var schema in schemas)
            {
                if (HasValidationConstraints(schema.JsonSchema))
                    passedChecks++;
            }
        }

        // 3. Response schemas without sensitive fields
        var endpointsWithResponseSchemas = endpoints
            .SelectMany(e => e.Responses)
            .Where(r => !string.IsNullOrWhiteSpace(r.SchemaJson))
            .Select(r => r.SchemaJson!)
            .ToList();

        if (endpointsWithResponseSchemas.Count > 0)
        {
            totalChecks += endpointsWithResponseSchemas.Count;
            foreach (var responseSchema in endpointsWithResponseSchemas)
            {
                if (!HasSensitiveFields(responseSchema))
                    passedChecks++;
            }
        }

        // Never true here, since the endpoint check always adds at least one check. It only guards
        // the division below.
        if (totalChecks <= 0)
            return 100;

        // Worked example: 8 endpoints all covered by a spec-level scheme (8/8), 4 schemas of which
        // 2 have constraints (2/4), and 3 response schemas of which 1 has a sensitive field (2/3).
        // That gives 12 passed of 15 checks, so the score is 80.
        return (int)Math.Round((double)passedChecks / totalChecks * 100);
    }

    /// <summary>
    /// Consistency score: naming convention adherence,
    /// error response consistency across endpoints,
    /// schema naming consistency. Each counts as one check.
    /// </summary>
    internal static int CalculateConsistencyScore(
        IReadOnlyList<Endpoint> endpoints,
        IReadOnlyList<Schema> schemas)
    {
        // No endpoints returns 100 before the schema naming check runs.
        if (endpoints.Count == 0)
            return 100;

        var totalChecks = 0;
        var passedChecks = 0;

        // 1. Naming convention adherence
        // Collect all path segments that are not path parameters ({param})
        var pathSegments = endpoints
            .SelectMany(e => e.Path.Split('/', StringSplitOptions.RemoveEmptyEntries))
            .Where(s => !s.StartsWith('{'))
            .ToList();

        // Needs at least two non-parameter segments across all endpoints, otherwise this check is
        // not counted at all.
        if (pathSegments.Count > 1)
        {
            totalChecks++;
            var kebabCount = pathSegments.Count(s =>
                System.Text.RegularExpressions.Regex.IsMatch(s, @"^[a-z][a-z0-9]*(-[a-z0-9]+)*$"));
            var camelCount = pathSegments.Count(s =>
                System.Text.RegularExpressions.Regex.IsMatch(s, @"^[a-z][a-zA-Z0-9]*$") && !s.Contains('-'));
            var snakeCount = pathSegments.Count(s =>
                System.Text.RegularExpressions.Regex.IsMatch(s, @"^[a-z][a-z0-9]*(_[a-z0-9]+)*$") && !s.Contains('-'));
            var maxConvention = Math.Max(kebabCount, Math.Max(camelCount, snakeCount));

            // A segment can match several patterns at once. For example, a single lowercase word
            // like "users" counts toward kebab, camel and snake alike. With 10 segments of which 8
            // match the leading convention, 8/10 = 0.8 passes; 7/10 fails.
            if ((double)maxConvention / pathSegments.Count >= 0.8)
                passedChecks++;
        }

        // 2. Error response consistency across endpoints
        //    Check if error status codes (4xx/5xx) use the same response schemas
        var errorResponses = endpoints
            .SelectMany(e => e.Responses)
            .Where(r => r.StatusCode >= 400 && r.StatusCode < 600)
            .ToList();

        if (errorResponses.Count > 1)
        {
            totalChecks++;
            // Responses without a SchemaId map to 0 and are dropped, so inline SchemaJson is
            // ignored here. If every error response is inline, the distinct count is 0 and the
            // check passes.
            var distinctSchemaIds = errorResponses
                .Select(r => r.SchemaId ?? 0)
                .Where(id => id != 0)
                .Distinct()
                .Count();

            // Consistent if error responses reference a small set of shared schemas
            if (distinctSchemaIds <= 2)
                passedChecks++;
        }

        // 3. Schema naming consistency
        if (schemas.Count > 0)
        {
            totalChecks++;
            var schemaPropertyNames = new List<string>();
            foreach (var schema in schemas)
            {
                var names = ExtractPropertyNames(schema.JsonSchema);
                schemaPropertyNames.AddRange(names);
            }

            if (schemaPropertyNames.Count > 1)
            {
                var camelCount = schemaPropertyNames.Count(n =>
                    System.Text.RegularExpressions.Regex.IsMatch(n, @"^[a-z][a-zA-Z0-9]*$"));
                var snakeCount = schemaPropertyNames.Count(n =>
                    System.Text.RegularExpressions.Regex.IsMatch(n, @"^[a-z][a-z0-9]*(_[a-z0-9]+)*$")
                    && !n.Any(char.IsUpper));
                var convention = Math.Max(camelCount, snakeCount);

                // Example: 20 property names with 16 camelCase gives 16/20 = 0.8, which passes.
                // With 15 camelCase, 0.75 fails.
                if ((double)convention / schemaPropertyNames.Count >= 0.8)
                    passedChecks++;
            }
            else
            {
                // Only one or zero schema properties — consider it consistent
                passedChecks++;
            }
        }

        if (totalChecks <= 0)
            return 100;

        // Example: 3 checks counted with 2 passed gives 66.67, which rounds to 67.
        return (int)Math.Round((double)passedChecks / totalChecks * 100);
    }

    #region Private helpers

    /// <summary>
    /// Check if a JSON schema has validation constraints (minLength, maxLength,
    /// pattern, minimum, maximum, required, enum, format).
    /// </summary>
    private static bool HasValidationConstraints(string? jsonSchema)
    {
        if (string.IsNullOrWhiteSpace(jsonSchema))
            return false;

        // This is a raw substring match. A quoted keyword anywhere counts, including inside
        // description text.
        return jsonSchema.Contains("\"minLength\"", StringComparison.OrdinalIgnoreCase)
            || jsonSchema.Contains("\"maxLength\"", StringComparison.OrdinalIgnoreCase)
            || jsonSchema.Contains("\"pattern\"", StringComparison.OrdinalIgnoreCase)
            || jsonSchema.Contains("\"minimum\"", StringComparison.OrdinalIgnoreCase)
            || jsonSchema.Contains("\"maximum\"", StringComparison.OrdinalIgnoreCase)
            || jsonSchema.Contains("\"required\"", StringComparison.OrdinalIgnoreCase)
            || jsonSchema.Contains("\"enum\"", StringComparison.OrdinalIgnoreCase)
            || jsonSchema.Contains("\"format\"", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Property names treated as sensitive; such fields should be excluded from responses.
    /// </summary>
    private static readonly HashSet<string> SensitiveFieldNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "password", "token", "secret", "apiKey", "api_key",
        "credential", "credentials", "access_token", "accessToken",
        "refresh_token", "refreshToken", "private_key", "privateKey",
        "secret_key", "secretKey"
    };

    /// <summary>
    /// Check if a JSON schema contains sensitive fields as property keys.
    /// Parses the JSON structure to verify property names rather than doing a raw string search,
    /// avoiding false positives from enum values, descriptions, etc.
    /// </summary>
    private static bool HasSensitiveFields(string? jsonSchema)
    {
        try
        {
            // Null or malformed JSON throws and is caught below, so the schema is treated as
            // having no sensitive fields.
            using var doc = JsonDocument.Parse(jsonSchema!);
            return CheckForSensitiveFields(doc.RootElement);
        }
        catch
        {
            return false;
        }
    }

    private static bool CheckForSensitiveFields(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            // Check property definitions for sensitive names
            if (element.TryGetProperty("properties", out var properties) && properties.ValueKind == JsonValueKind.Object)
            {
                foreach (var prop in properties.EnumerateObject())
                {
                    // Names must match exactly, ignoring case. A name like "userPassword" is not
                    // caught.
                    if (SensitiveFieldNames.Contains(prop.Name))
                        return true;
                }
            }

            // Recursively check all nested objects
            foreach (var prop in element.EnumerateObject())
            {
                // Only object values are descended into. Schemas nested inside arrays are not
                // inspected.
                if (prop.Value.ValueKind == JsonValueKind.Object)
                {
                    if (CheckForSensitiveFields(prop.Value))
                        return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Extract property names from a JSON schema's "properties" object.
    /// </summary>
    private static List<string> ExtractPropertyNames(string? jsonSchema)
    {
        try
        {
            // A null or unparsable schema throws here and yields an empty list instead.
            using var doc = JsonDocument.Parse(jsonSchema!);
            var names = new List<string>();
            ExtractPropertyNamesRecursive(doc.RootElement, names);
            return names;
        }
        catch
        {
            return new List<string>();
        }
    }

    private static void ExtractPropertyNamesRecursive(JsonElement element, List<string> names)
    {
        if (element.ValueKind != JsonValueKind.Object)
            return;

        if (element.TryGetProperty("properties", out var properties) && properties.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in properties.EnumerateObject())
            {
                // Recursion follows only nested "properties" objects. Other keywords, such as
                // "items", are not followed.
                names.Add(prop.Name);
                // Recurse into nested property schemas to pick up compound schemas
                ExtractPropertyNamesRecursive(prop.Value, names);
            }
        }
    }

    /// <summary>
    /// Build a JSON string with per-component details for drill-down display.
    /// </summary>
    private static string? BuildDetailsJson(
        ValidationReport? report,
        int documentationScore,
        int securityScore,
        int consistencyScore)
    {
        // Without a report no details are produced, even though the other component scores exist.
        if (report == null)
            return null;

        var details = new
        {
            styleGuide = new
            {
                violations = report.Violations.Take(100).Select(v => new
                {
                    ruleId = v.RuleId,
                    severity = v.Severity.ToString().ToLowerInvariant(),
                    message = v.Message,
                    path = v.Path
                })
            },
            documentation = new { score = documentationScore },
            security = new { score = securityScore },
            consistency = new { score = consistencyScore }
        };

        return JsonSerializer.Serialize(details, new JsonSerializerOptions
        {
            WriteIndented = false
        });
    }

    #endregion
}
