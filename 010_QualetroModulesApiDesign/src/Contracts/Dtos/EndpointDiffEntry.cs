/*
 * Describes one endpoint change: its change type, nullable source and target endpoints, and
 * optional field, parameter, response and request-body change details, each null when omitted.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record EndpointDiffEntry(DiffChangeType ChangeType, EndpointDto? Source, EndpointDto? Target, List<string>? ChangedFields = null, List<ParameterDiffEntry>? ParameterChanges = null, List<ResponseDiffEntry>? ResponseChanges = null, RequestBodyDiffEntry? RequestBodyChange = null);
