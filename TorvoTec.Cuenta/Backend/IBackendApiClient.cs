/*
 * Declares the transport contract for backend work: typed API requests and file downloads, each
 * returning its outcome wrapped in a Result.
 */
using TorvoTec.Cuenta.Common;

namespace TorvoTec.Cuenta.Backend;

/// <summary>Transport for backend requests and downloads.</summary>
internal interface IBackendApiClient
{
    Task<Result<BackendApiResponse<T>>> SendAsync<T>(BackendApiRequest request, CancellationToken cancellationToken = default);

    Task<Result<DownloadedFile>> DownloadAsync(Uri url, long maxBytes, CancellationToken cancellationToken = default);
}
