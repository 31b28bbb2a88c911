using System.Collections.Generic;
namespace Qualetro.Modules.Monitoring.Contracts.Dtos;

/// <summary>
/// Represents the outcome of enabling or updating generated drift watch monitors.
/// </summary>
/// <param name="Created">Number of generated drift monitors created.</param>
/// <param name="Updated">Number of generated drift monitors updated.</param>
/// <param name="Skipped">Number of generated drift monitors skipped.</param>
/// <param name="TotalEndpoints">Total number of endpoints covered.</param>
/// <param name="SharpnessApplied">Normalized sharpness value applied.</param>
/// <param name="Warnings">Warning messages generated during the operation.</param>
public record DriftWatchResultDto(
    int Created,
    int Updated,
    int Skipped,
    int TotalEndpoints,
    string SharpnessApplied,
    IReadOnlyList<string> Warnings
);
