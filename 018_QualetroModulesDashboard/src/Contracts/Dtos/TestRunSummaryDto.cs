/*
 * Immutable record for one test run, with a non-nullable completion time and case counts.
 */
using System;

namespace Qualetro.Modules.Dashboard.Contracts.Dtos;

public record TestRunSummaryDto(
    Guid Id,
    string SuiteName,
    string Status,
    DateTime CompletedAt,
    int PassedCases,
    int FailedCases,
    int TotalCases
);
