/*
 * Extracts an API version from an HTTP request and target path according to a chosen versioning
 * strategy.
 */
using Microsoft.AspNetCore.Http;
using Qualetro.Modules.ApiDesign.Domain.ValueObjects;
using Qualetro.Modules.MockServer.Contracts.Dtos;

namespace Qualetro.Modules.MockServer.Infrastructure.Services;

public interface IVersionExtractionService
{
    VersionExtractionResult ExtractVersion(HttpRequest request, string targetPath, VersioningStrategy strategy);
}
