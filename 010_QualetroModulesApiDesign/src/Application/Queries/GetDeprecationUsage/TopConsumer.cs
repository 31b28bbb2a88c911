/*
 * Pairs a consumer's string Id with an integer total count.
 */
namespace Qualetro.Modules.ApiDesign.Application.Queries.GetDeprecationUsage;

public record TopConsumer(string Id, int TotalCount);
