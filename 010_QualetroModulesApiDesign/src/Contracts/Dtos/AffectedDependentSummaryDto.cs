/*
 * Pairs a dependent project's name with its criticality as plain text.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record AffectedDependentSummaryDto(
    string ProjectName,
    string Criticality);
