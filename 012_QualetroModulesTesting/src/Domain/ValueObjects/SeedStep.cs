/*
 * Describes one seed step as a flat record. Order and Type are always set, and nullable groups
 * hold the fields for HTTP, loop, nested-call and delete-entity steps. A step fills only the group
 * its Type needs.
 */
using Qualetro.Modules.Testing.Domain.Enums;
namespace Qualetro.Modules.Testing.Domain.ValueObjects;

/// <summary>
/// Immutable seed step descriptor.
/// </summary>
public sealed record SeedStep
{
    public int Order { get; init; }
    public SeedStepType Type { get; init; }

    // Http
    public string? Method { get; init; }
    public string? Url { get; init; }
    public string? HeadersJson { get; init; }
    public string? BodyJson { get; init; }

    // Loop
    public string? LoopFixturePath { get; init; }
    public string? LoopVariableName { get; init; }

    // Common
    public string? ExpectedStatusCodes { get; init; }
    public string? CaptureToVariables { get; init; }
    /// <summary>
    /// Null, rather than zero, marks that no delay was given.
    /// </summary>
    public int? DelayMs { get; init; }

    // NestedCall
    public Guid? TestCasePublicId { get; init; }

    // DeleteEntity
    public string? DeleteViaTemplate { get; init; }
}
