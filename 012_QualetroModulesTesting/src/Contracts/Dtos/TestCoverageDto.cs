/*
 * Carries two endpoint counts: the total and how many have tests.
 */
namespace Qualetro.Modules.Testing.Contracts.Dtos;

public record TestCoverageDto(int TotalEndpoints, int EndpointsWithTests);
