using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Qualetro.Modules.Identity.Contracts;

/// <summary>
/// A file is addressed by container plus file name, so DeleteAsync takes the pair passed to
/// UploadAsync, not the returned URL.
/// </summary>
public interface IFileStorageService
{
    /// <summary>
    /// Uploads a file to the specified container and returns a URL for access.
    /// </summary>
    Task<string> UploadAsync(string containerName, string fileName, Stream content, string contentType, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes a file from the specified container.
    /// </summary>
    Task DeleteAsync(string containerName, string fileName, CancellationToken cancellationToken = default);
}
