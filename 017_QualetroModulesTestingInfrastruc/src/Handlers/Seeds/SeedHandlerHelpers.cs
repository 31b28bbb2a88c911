/*
 * Converts seed step sequences between DTO lists, stored JSON and domain SeedStep objects, and
 * maps Seed entities to detail and list DTOs. Writes go through SerializeSteps, which caps the
 * step count, validates each step by type, renumbers Order and caps the JSON size. Reads go
 * through DeserializeSteps, which treats blank input or "[]" as empty and turns parse errors into
 * ValidationException. Both directions share one set of serializer options, so stored and parsed
 * JSON agree on names and enum format.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Modules.Testing.Domain.ValueObjects;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers.Seeds;

internal static class SeedHandlerHelpers
{
    /// <summary>
    /// MaxStepsPerSequence is enforced by SerializeSteps below.
    /// </summary>
    public const int MaxSeedsPerProject = 50;
    public const int MaxStepsPerSequence = 100;

    /// <summary>
    /// Property names are camelCase and enums are written as camelCase strings, while integer enum
    /// values are still accepted when reading.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) },
        WriteIndented = false,
    };

    public static string SerializeSteps(IReadOnlyList<SeedStepDto> steps)
    {
        ArgumentNullException.ThrowIfNull(steps);

        if (steps.Count > MaxStepsPerSequence)
            throw new ValidationException(
                $"Seed sequences cannot contain more than {MaxStepsPerSequence} steps.",
                "SEED_TOO_MANY_STEPS");

        ValidateSteps(steps);

        // Order is rewritten to each step's list position, so submitted orders 5, 2, 9 are stored
        // as 0, 1, 2 and the stored numbers always match the list sequence.
        var normalized = steps.Select((s, i) => s with { Order = i }).ToList();
        var json = JsonSerializer.Serialize(normalized, SerializerOptions);

        // The limit is checked against the serialized string's Length, which is its character
        // count, compared with 1,048,576.
        if (json.Length > 1024 * 1024)
            throw new ValidationException(
                $"Seed sequence exceeds the maximum size of {1024 * 1024} bytes.",
                "SEED_SEQUENCE_TOO_LARGE");

        return json;
    }

    public static IReadOnlyList<SeedStepDto> DeserializeSteps(string json)
    {
        // Blank input and a literal empty array skip parsing. A JSON null also ends as an empty
        // list through the fallback below.
        if (string.IsNullOrWhiteSpace(json) || json == "[]")
            return Array.Empty<SeedStepDto>();

        try
        {
            return JsonSerializer.Deserialize<List<SeedStepDto>>(json, SerializerOptions)
                   ?? (IReadOnlyList<SeedStepDto>)Array.Empty<SeedStepDto>();
        }
        catch (JsonException ex)
        {
            // Only JsonException is translated, and the parser's message is kept in the text for
            // the caller.
            throw new ValidationException(
                $"Invalid seed sequence JSON: {ex.Message}",
                "SEED_SEQUENCE_INVALID_JSON");
        }
    }

    /// <summary>
    /// Each field is copied one to one. Order is taken as stored, so callers get the numbering that
    /// SerializeSteps wrote.
    /// </summary>
    public static List<SeedStep> ToDomain(IReadOnlyList<SeedStepDto> steps) =>
        steps.Select(s => new SeedStep
        {
            Order = s.Order,
            Type = s.Type,
            Method = s.Method,
            Url = s.Url,
            HeadersJson = s.HeadersJson,
            BodyJson = s.BodyJson,
            LoopFixturePath = s.LoopFixturePath,
            LoopVariableName = s.LoopVariableName,
            ExpectedStatusCodes = s.ExpectedStatusCodes,
            CaptureToVariables = s.CaptureToVariables,
            DelayMs = s.DelayMs,
            TestCasePublicId = s.TestCasePublicId,
            DeleteViaTemplate = s.DeleteViaTemplate,
        }).ToList();

    public static List<SeedStep> ParseToDomain(string json) => ToDomain(DeserializeSteps(json));

    /// <summary>
    /// Both sequences are fully deserialized, so invalid stored JSON throws here. RowVersion is
    /// returned as Base64 text.
    /// </summary>
    public static SeedDetailDto ToDetailDto(Seed seed) => new(
        seed.PublicId,
        seed.Name,
        seed.Description,
        seed.StopOnError,
        seed.TimeoutSeconds,
        DeserializeSteps(seed.PreRunSequenceJson),
        DeserializeSteps(seed.PostRunSequenceJson),
        seed.CreatedAt,
        seed.ModifiedAt,
        Convert.ToBase64String(seed.RowVersion));

    public static SeedDto ToListDto(Seed seed) => new(
        seed.PublicId,
        seed.Name,
        seed.Description,
        CountSteps(seed.PreRunSequenceJson),
        CountSteps(seed.PostRunSequenceJson),
        seed.StopOnError,
        seed.TimeoutSeconds,
        seed.CreatedAt,
        seed.ModifiedAt);

    /// <summary>
    /// Counts the top-level array elements without binding them to DTOs. Invalid JSON or a
    /// non-array root gives 0 instead of throwing, so one bad row cannot break a list.
    /// </summary>
    private static int CountSteps(string json)
    {
        if (string.IsNullOrWhiteSpace(json) || json == "[]") return 0;
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement.GetArrayLength() : 0;
        }
        catch (JsonException)
        {
            return 0;
        }
    }

    private static void ValidateSteps(IReadOnlyList<SeedStepDto> steps)
    {
        // Validation stops at the first invalid step, and the exception does not say which index
        // failed.
        foreach (var step in steps)
        {
            switch (step.Type)
            {
                case SeedStepType.HttpRequest:
                    if (string.IsNullOrWhiteSpace(step.Method))
                        throw new ValidationException("HttpRequest step requires a Method.", "SEED_STEP_INVALID");
                    if (string.IsNullOrWhiteSpace(step.Url))
                        throw new ValidationException("HttpRequest step requires a URL.", "SEED_STEP_INVALID");
                    break;

                case SeedStepType.DelayMs:
                    // A null value or one outside 0 to 300000 inclusive fails: 300000 passes,
                    // while 300001 and -1 do not.
                    if (step.DelayMs is null or < 0 or > 300_000)
                        throw new ValidationException(
                            "DelayMs step requires DelayMs between 0 and 300000.",
                            "SEED_STEP_INVALID");
                    break;

                case SeedStepType.FixtureLoop:
                    if (string.IsNullOrWhiteSpace(step.LoopFixturePath))
                        throw new ValidationException(
                            "FixtureLoop step requires LoopFixturePath.", "SEED_STEP_INVALID");
                    if (string.IsNullOrWhiteSpace(step.LoopVariableName))
                        throw new ValidationException(
                            "FixtureLoop step requires LoopVariableName.", "SEED_STEP_INVALID");
                    // A loop step must also carry a nested request, so it needs a Method and a URL
                    // just like an HttpRequest step.
                    if (string.IsNullOrWhiteSpace(step.Method) || string.IsNullOrWhiteSpace(step.Url))
                        throw new ValidationException(
                            "FixtureLoop step requires a nested Method and URL.", "SEED_STEP_INVALID");
                    break;

                case SeedStepType.TestCaseRef:
                    // A default Guid counts as missing.
                    if (step.TestCasePublicId is null || step.TestCasePublicId == Guid.Empty)
                        throw new ValidationException(
                            "TestCaseRef step requires a TestCasePublicId.", "SEED_STEP_INVALID");
                    break;

                default:
                    // Any type without a case here is rejected, including integer values read from
                    // JSON that match no case.
                    throw new ValidationException(
                        $"Unknown seed step type: {step.Type}", "SEED_STEP_INVALID");
            }
        }
    }
}
