namespace Qualetro.Modules.Testing.Contracts.Dtos;

/// <summary>
/// Minimal flat DTO for test case discovery lists.
/// Captures only the fields needed for matching by identity and URL token replacement.
/// </summary>
/// <param name="TestCaseId">Unique test case identifier.</param>
/// <param name="TestSuiteId">Identifier of the parent test suite.</param>
/// <param name="ProjectId">Identifier of the project that owns the test suite.</param>
/// <param name="Name">The display name of the test case.</param>
/// <param name="Method">The HTTP method used by the test case.</param>
/// <param name="RawUrl">The raw URL template from the test case.</param>
/// <param name="LinkedEndpointId">Optional identifier of the linked endpoint.</param>
public sealed record TestCaseForDiscoveryDto(
    long TestCaseId,
    long TestSuiteId,
    long ProjectId,
    string Name,
    string Method,
    string RawUrl,
    long? LinkedEndpointId = null);
