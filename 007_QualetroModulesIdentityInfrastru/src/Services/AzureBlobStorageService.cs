/*
 * Stores and removes files as blobs through the blob service client registered under the
 * "public-assets" key. Upload creates the container on first use, writes the stream with the
 * caller's content type and a short cache lifetime, and returns the blob's URI. Delete tolerates a
 * blob that does not exist and logs in either case.
 */
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Identity.Contracts;

namespace Qualetro.Modules.Identity.Infrastructure.Services;

public class AzureBlobStorageService : IFileStorageService
{
    // Shorter cache lifetime to help refreshed custom images appear sooner.
    private const string MutableAssetCacheControl = "public, max-age=60";

    private readonly BlobServiceClient _blobServiceClient;
    private readonly ILogger<AzureBlobStorageService> _logger;

    public AzureBlobStorageService(
        [FromKeyedServices("public-assets")] BlobServiceClient blobServiceClient,
        ILogger<AzureBlobStorageService> logger)
    {
        _blobServiceClient = blobServiceClient;
        _logger = logger;
    }

    public async Task<string> UploadAsync(
        string containerName,
        string fileName,
        Stream content,
        string contentType,
        CancellationToken cancellationToken = default)
    {
        var containerClient = _blobServiceClient.GetBlobContainerClient(containerName);
        // PublicAccessType.Blob lets anyone read individual blobs by URI but not list the
        // container, which is what makes the returned URI usable without credentials.
        await containerClient.CreateIfNotExistsAsync(PublicAccessType.Blob, cancellationToken: cancellationToken);

        var blobClient = containerClient.GetBlobClient(fileName);
        var uploadOptions = new BlobUploadOptions
        {
            HttpHeaders = new BlobHttpHeaders
            {
                ContentType = contentType,
                CacheControl = MutableAssetCacheControl
            }
        };

        // This overload with upload options replaces any existing blob of the same name.
        await blobClient.UploadAsync(content, uploadOptions, cancellationToken);

        _logger.LogInformation("Uploaded file {FileName} to container {ContainerName}", fileName, containerName);

        // The plain blob URI, with no access token appended.
        return blobClient.Uri.ToString();
    }

    public async Task DeleteAsync(
        string containerName,
        string fileName,
        CancellationToken cancellationToken = default)
    {
        var containerClient = _blobServiceClient.GetBlobContainerClient(containerName);
        var blobClient = containerClient.GetBlobClient(fileName);

        // No error is raised when the blob is absent, so the log below is written even when
        // nothing was deleted.
        await blobClient.DeleteIfExistsAsync(cancellationToken: cancellationToken);

        _logger.LogInformation("Deleted file {FileName} from container {ContainerName}", fileName, containerName);
    }
}
