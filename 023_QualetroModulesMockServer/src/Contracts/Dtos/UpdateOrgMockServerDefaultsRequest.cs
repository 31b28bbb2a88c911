/*
 * Requests a change to the organization defaults; every member is nullable and defaults to null,
 * and ExpectedRowVersion is a byte array.
 */
namespace Qualetro.Modules.MockServer.Contracts.Dtos;

public record UpdateOrgMockServerDefaultsRequest(
    string? FakerLocale = null,
    string? DefaultTimeFormat = null,
    string? DefaultTimeZone = null,
    string? DefaultMockType = null,
    bool? BuiltInMatchingEnabled = null,
    byte[]? ExpectedRowVersion = null
);
