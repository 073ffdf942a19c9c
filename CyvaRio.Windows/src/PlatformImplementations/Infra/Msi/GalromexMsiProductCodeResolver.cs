/*
 * Declares a lookup for the CyvaRio MSI product code. It also binds the Unicode msi.dll functions
 * that list products sharing an upgrade code and query a product's install state.
 */
using System.Runtime.InteropServices;

namespace CyvaRio.Windows.PlatformImplementations.Infra.Msi;

internal interface IMsiProductCodeResolver
{
    bool TryResolveCyvaRioProductCode(out string? productCode);
}

[System.Runtime.Versioning.SupportedOSPlatform("Windows")]
internal static class MsiInterop
{
    /// <summary>
    /// Fills the buffer with the product code at the given index and returns a Win32 status code.
    /// </summary>
    [DllImport("msi.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    internal static extern int MsiEnumRelatedProductsW(
        string lpUpgradeCode,
        int dwReserved,
        int iProductIndex,
        System.Text.StringBuilder lpProductBuf
    );

    [DllImport("msi.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    internal static extern int MsiQueryProductStateW(string szProduct);
}
