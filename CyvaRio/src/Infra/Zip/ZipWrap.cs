/*
 * Extracts a password-protected zip held in a byte array into a directory, replacing any existing
 * files there.
 */
using ICSharpCode.SharpZipLib.Zip;

namespace CyvaRio.Infra.Zip;

internal class ZipWrap : IZip
{
   public void Unzip(byte[] compressedData, string path, string password)
   {
      using var inputStream = new MemoryStream(compressedData);

      var fastZip = new FastZip
      {
         Password = password
      };

      // The callback approves every file, and both filters are left null.
      fastZip.ExtractZip(
         inputStream,
         path,
         FastZip.Overwrite.Always,
         _ => true,
         null!,
         null!,
         false,
         false,
         false);
   }
}
