/*
 * Result of the smart mock preview, carrying the rendered response body as one string.
 */
namespace Qualetro.Modules.MockServer.Application.Queries.PreviewSmartMock;

public record PreviewSmartMockResultDto(string RenderedBody);
