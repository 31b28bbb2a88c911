/*
 * Immutable record holding a mock server's identifiers, mock code and active flag.
 */
namespace Qualetro.Modules.MockServer.Contracts.Dtos;

public sealed record MockServerForDiscoveryDto(
    long MockServerId,
    long ProjectId,
    long OrganizationId,
    string MockCode,
    bool IsActive);
