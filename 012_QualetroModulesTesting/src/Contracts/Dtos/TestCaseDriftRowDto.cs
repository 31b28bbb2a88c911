namespace Qualetro.Modules.Testing.Contracts.Dtos;

/// <summary>Summary row for one drifted test case — pairs a test case with its latest published version.</summary>
public record TestCaseDriftRowDto(
    Guid TestCasePublicId,
    string TestCaseName,
    Guid TestSuitePublicId,
    string TestSuiteName,
    string LatestPublishedVersionNumber);
