/*
 * Finds the product code of an installed CyvaRio MSI. It asks Windows Installer for the products
 * related to a fixed upgrade code and returns the first one whose state query gives 5. Enumeration
 * errors, exceptions and an empty search are logged and return false.
 */
using System.Runtime.Versioning;
using System.Text;
using Microsoft.Extensions.Logging;

namespace CyvaRio.Windows.PlatformImplementations.Infra.Msi;

[SupportedOSPlatform("Windows")]
internal sealed class MsiProductCodeResolver : IMsiProductCodeResolver
{
    private readonly ILogger<MsiProductCodeResolver> _logger;

    public MsiProductCodeResolver(ILogger<MsiProductCodeResolver> logger)
    {
        _logger = logger;
    }

    public bool TryResolveCyvaRioProductCode(out string? productCode)
    {
        productCode = null;

        try
        {
            // The index rises by one until the call returns 259, which ends the loop and falls
            // through to the not-found log; any other nonzero result aborts with false.
            for (var index = 0; ; index++)
            {
                // A fresh buffer for each index receives the product code written by the call.
                var buffer = new StringBuilder(39);
                var result = MsiInterop.MsiEnumRelatedProductsW("{18F64F52-CE08-434F-A5F1-7A8A39D59EEA}", 0, index, buffer);

                if (result == 259)
                {
                    break;
                }

                if (result != 0)
                {
                    _logger.LogError("MsiEnumRelatedProducts failed at index {Index} with result {Result}", index, result);
                    return false;
                }

                var candidate = buffer.ToString();
                var state = MsiInterop.MsiQueryProductStateW(candidate);

                if (state != 5)
                {
                    _logger.LogWarning("Skipping CyvaRio product {ProductCode} in install state {State}", candidate, state);
                    continue;
                }

                productCode = candidate;
                return true;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed resolving the CyvaRio MSI ProductCode");
            return false;
        }

        _logger.LogError("No installed CyvaRio product is registered under the CyvaRio UpgradeCode");
        return false;
    }
}
