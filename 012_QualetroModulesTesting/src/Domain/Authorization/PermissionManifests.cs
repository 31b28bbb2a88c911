namespace Qualetro.Modules.Testing.Domain.Authorization;

/// <summary>
/// Resources and actions of the test case requests: they need <c>tests:write</c>, with the project
/// resolved through the test case.
/// </summary>
public static class TestCasePermissionManifest
{
}

/// <summary>
/// Seed requests need <c>tests:write</c> (running one <c>tests:execute</c>); the project is in the
/// request body.
/// </summary>
public static class SeedPermissionManifest
{
}

/// <summary>
/// Snapshot requests need <c>tests:write</c>; the project is in the request body.
/// </summary>
public static class SnapshotPermissionManifest
{
}

/// <summary>
/// Script snippet requests need <c>tests:write</c>, with the project resolved through the snippet.
/// </summary>
public static class ScriptSnippetPermissionManifest
{
}

/// <summary>
/// Test data set requests need <c>tests:write</c>, with the project resolved through the data set.
/// </summary>
public static class TestDataSetPermissionManifest
{
}

/// <summary>
/// Scenario requests need <c>tests:write</c>, with the project resolved through the scenario.
/// </summary>
public static class ScenarioPermissionManifest
{
}
