/*
 * Checks a monitored HTTP response body against the response schema in the pinned API contract for
 * the monitor's endpoint and environment, and reports each schema violation as a drift item.
 * ValidateResponseAsync filters out checks that cannot be validated, loads the contract, and picks
 * the schema for the status code. ValidateAgainstSchemaAsync resolves shared component refs,
 * validates with NJsonSchema, flattens nested errors, classifies each one and removes duplicates.
 * Exceptions raised during lookup or validation are logged and turn into a null result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using NJsonSchema;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.Monitoring.Domain.Entities;
using Qualetro.Modules.Monitoring.Domain.Enums;
using Qualetro.Shared.Json;
using NJsonSchema.Validation;
using Monitor = Qualetro.Modules.Monitoring.Domain.Entities.Monitor;

namespace Qualetro.Modules.Monitoring.Infrastructure.Services;

public class SchemaValidationService : ISchemaValidationService
{
    private readonly IApiDesignModule _apiDesignModule;
    private readonly ILogger<SchemaValidationService> _logger;

    public SchemaValidationService(
        IApiDesignModule apiDesignModule,
        ILogger<SchemaValidationService> logger)
    {
        _apiDesignModule = apiDesignModule;
        _logger = logger;
    }

    public async Task<SchemaValidationResult?> ValidateResponseAsync(
        MonitorCheck check,
        Monitor monitor,
        string responseBody,
        int statusCode,
        CancellationToken ct = default)
    {
        // A null result means validation did not run. This happens when the monitor has no linked
        // endpoint, its mode is Off, or the body is null or empty.
        if (monitor.EndpointId == null)
            return null;

        if (monitor.SchemaValidationMode == SchemaValidationMode.Off)
            return null;

        if (string.IsNullOrEmpty(responseBody))
            return null;

        try
        {
            // The contract is read from the baseline pinned for this endpoint and environment. Its
            // version number is used only in the warning log.
            var baseline = await _apiDesignModule.GetPinnedContractForEndpointAsync(monitor.EndpointId.Value, monitor.EnvironmentId, ct);
            var endpoint = baseline.Contract;
            if (endpoint == null)
            {
                _logger.LogWarning("Endpoint {EndpointId} not found in the baseline for schema validation (environment {EnvironmentId}, baseline version {VersionNumber})", monitor.EndpointId, monitor.EnvironmentId, baseline.VersionNumber);
                return null;
            }

            // Only an exact status code match counts. A 201 response against a contract that
            // defines only a 200 schema finds nothing and returns null.
            var responseSchema = endpoint.ResponseSchemas
                .FirstOrDefault(r => r.StatusCode == statusCode);

            if (responseSchema?.SchemaJson == null)
            {
                _logger.LogDebug(
                    "No response schema found for endpoint {EndpointId} status code {StatusCode}",
                    monitor.EndpointId, statusCode);
                return null;
            }

            var driftItems = await ValidateAgainstSchemaAsync(
                responseBody,
                responseSchema.SchemaJson,
                endpoint.ComponentSchemasJson);

            // A result is created even when the drift list is empty, which records a validation
            // that passed.
            return SchemaValidationResult.Create(
                monitor.OrganizationId,
                check.Id,
                monitor.EndpointId.Value,
                monitor.SpecVersionId,
                driftItems);
        }
        catch (Exception ex)
        {
            // Validation is treated as best effort, so any exception from the contract lookup,
            // bundling or schema parsing is logged and skipped.
            _logger.LogWarning(ex,
                "Schema validation failed for monitor check {CheckId}, skipping validation",
                check.Id);
            return null;
        }
    }

    private async Task<IReadOnlyList<SchemaDriftItem>> ValidateAgainstSchemaAsync(
        string responseBody, string schemaJson, string? componentSchemasJson)
    {
        // Bundle the contract's shared component schemas with the response
        // schema so that its refs can be resolved, then validate.
        var bundled = JsonSchemaComponentBundler.BundleWithComponents(schemaJson, componentSchemasJson);
        var schema = await JsonSchema.FromJsonAsync(bundled);
        var validator = schema.Validate(responseBody);

        if (validator.Count == 0)
            return Array.Empty<SchemaDriftItem>();

        // The deduplication keeps only the first item for each path and change type pair. For
        // example, two type_mismatch errors at the same path collapse into one item.
        var flattened = Flatten(validator).ToList();
        return flattened.Select(MapToDriftItem).DistinctBy(d => (d.Path, d.ChangeType)).ToList();
    }

    /// <summary>
    /// Errors from nested child schemas are expanded recursively into their leaf errors. Expansion
    /// stops when depth reaches 10: below that depth a child error is opened, and at depth 10 or
    /// more it is yielded as is.
    /// </summary>
    private static IEnumerable<ValidationError> Flatten(IEnumerable<ValidationError> errors, int depth = 0)
    {
        foreach (var error in errors)
        {
            if (error is ChildSchemaValidationError child && depth < 10)
            {
                foreach (var childError in Flatten(child.Errors.Values.SelectMany(v => v), depth + 1))
                    yield return childError;
            }
            else
            {
                yield return error;
            }
        }
    }

    private static SchemaDriftItem MapToDriftItem(ValidationError error)
    {
        var (severity, changeType) = ClassifyError(error.Kind);

        // A missing path falls back to "#", the root of the document.
        return new SchemaDriftItem(
            error.Path ?? "#",
            severity,
            changeType,
            error.Schema?.Type.ToString(),
            error.Kind.ToString());
    }

    /// <summary>
    /// Known error kinds map to a fixed severity and change type. Any kind not listed becomes a
    /// Warning whose change type is the enum name of the kind.
    /// </summary>
    private static (DriftSeverity Severity, string ChangeType) ClassifyError(ValidationErrorKind kind)
    {
        return kind switch
        {
            ValidationErrorKind.PropertyRequired
                => (DriftSeverity.Error, "missing_field"),

            ValidationErrorKind.StringExpected
                or ValidationErrorKind.IntegerExpected
                or ValidationErrorKind.NumberExpected
                or ValidationErrorKind.BooleanExpected
                or ValidationErrorKind.ArrayExpected
                or ValidationErrorKind.ObjectExpected
                or ValidationErrorKind.NullExpected
                => (DriftSeverity.Error, "type_mismatch"),

            ValidationErrorKind.NoAdditionalPropertiesAllowed
                or ValidationErrorKind.AdditionalPropertiesNotValid
                => (DriftSeverity.Warning, "extra_field"),

            ValidationErrorKind.StringTooShort
                or ValidationErrorKind.StringTooLong
                or ValidationErrorKind.PatternMismatch
                => (DriftSeverity.Info, "format_mismatch"),

            _ => (DriftSeverity.Warning, kind.ToString())
        };
    }
}
