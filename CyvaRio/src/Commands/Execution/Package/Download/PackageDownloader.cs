/*
 * Fetches a package archive over HTTP after two URL checks: the host must match one fixed name
 * exactly, and the URL must end in .zip. The fetch uses a named client from the factory and makes
 * up to four attempts, each preceded by a growing delay. It stops early when the application is
 * shutting down. Failures come back as false and success as the byte array, both converted to
 * PackageDownloadResult implicitly.
 */
using CyvaRio.Infra.Delay;
using CyvaRio.Infra.Hosting;
using Microsoft.Extensions.Logging;
using System.Net.Http;
using System.Threading.Tasks;

namespace CyvaRio.Commands.Execution.Package.Download;

internal class PackageDownloader : IPackageDownloader
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IApplicationStoppingToken _applicationStoppingToken;
    private readonly IDelayProvider _delayProvider;
    private readonly ILogger<PackageDownloader> _logger;
    private readonly string _httpClientName;

    public PackageDownloader(IDelayProvider delayProvider,
                             IApplicationStoppingToken applicationStoppingToken,
                             ILogger<PackageDownloader> logger,
                             IHttpClientFactory httpClientFactory)
    {
        _delayProvider = delayProvider;
        _applicationStoppingToken = applicationStoppingToken;
        _logger = logger;
        _httpClientFactory = httpClientFactory;
        _httpClientName = nameof(PackageDownloader);
    }

    public async ValueTask<PackageDownloadResult> DownloadPackage(string url)
    {
        if (!IsHostValid(url))
        {
            _logger.LogCritical("Download package from invalid host, url: {Url}", url);
            return false;
        }

        if (!IsZipFile(url))
        {
            _logger.LogCritical("Download package is not a zip file, url: {Url}", url);
            return false;
        }

        var (hasError, byteArray) = await GetPackageWithRetry(url);
        if (hasError)
        {
            return false;
        }

        return byteArray;
    }

    private async Task<(bool HasError, byte[] ByteArray)> GetPackageWithRetry(string url)
    {
        var tryNum = 0;
        while (tryNum < 4)
        {
            try
            {
                // Waits tryNum seconds (0, 1, 2, then 3), so the first attempt is immediate and
                // the fourth comes after about 6 s of waiting in total.
                await _delayProvider.Delay(TimeSpan.FromSeconds(tryNum), _applicationStoppingToken.ApplicationStopping);
                if (_applicationStoppingToken.ApplicationStopping.IsCancellationRequested)
                {
                    break;
                }

                using var httpClient = _httpClientFactory.CreateClient(_httpClientName);
                // Any exception from this call, including cancellation, is logged below and
                // counted as one failed attempt.
                var result = await httpClient.GetByteArrayAsync(url, _applicationStoppingToken.ApplicationStopping);
                return (false, result);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Failed downloading package: {Url}, try number: {tryNumber}", url, tryNum);
            }
            tryNum++;
        }

        return (true, null);
    }


    private bool IsHostValid(string url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            // This is an exact, case-sensitive comparison of the parsed host alone; scheme, port
            // and path are not checked.
            return uri.Host.Equals("downloads.vendor.example");
        }
        _logger.LogError("Invalid url: {Url}", url);
        return false;
    }

    private static bool IsZipFile(string url)
    {
        // Checks the end of the whole string, so "PKG.ZIP" passes but a URL with a query after the
        // extension, such as "a.zip?x=1", is refused.
        return url.ToLower().EndsWith(".zip");
    }
}
