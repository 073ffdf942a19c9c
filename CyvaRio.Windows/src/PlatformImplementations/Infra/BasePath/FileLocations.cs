/*
 * Derives the agent's folder and file paths from the base path. All properties are computed once
 * in the constructor, so BasePath is read there and not on each access. Settings and Agent are the
 * base path itself, and PackagesStaging sits inside Packages.
 */
using CyvaRio.Infra.FileAbstraction;

namespace CyvaRio.Windows.PlatformImplementations.Infra.BasePath
{
    public class FileLocations : IFileLocations
    {
        public FileLocations(IBasePathProvider basePathProvider)
        {
            Logging = Path.Combine(basePathProvider.BasePath, "logs");
            Data = Path.Combine(basePathProvider.BasePath, "data");
            Certificates = Path.Combine(basePathProvider.BasePath, "certificates");
            Settings = basePathProvider.BasePath;
            Packages = Path.Combine(basePathProvider.BasePath, "packages");
            PackagesStaging = Path.Combine(Packages, "staging");
            DotNetRuntime = Path.Combine(basePathProvider.BasePath, ".dotnet");
            DotNetRuntimeExecutable = Path.Combine(DotNetRuntime, "dotnet.exe");
            Agent = basePathProvider.BasePath;
        }

        public string Logging { get; }
        public string Data { get; }
        public string Settings { get; }
        public string Packages { get; }
        public string PackagesStaging { get; }
        public string DotNetRuntime { get; }
        public string DotNetRuntimeExecutable { get; }
        public string Agent { get; }
        public string Certificates { get; }

        /// <summary>
        /// Each package lives in a folder named after it: package Foo gives packages\Foo\Foo.ini
        /// under the base path.
        /// </summary>
        public string IniPath(string packageName)
        {
            return Path.Combine(Packages, packageName, $"{packageName}.ini");
        }

        public string ExePath(string packageName, bool isCrossPlatformPackage)
        {
            return ExePath(Packages, packageName, isCrossPlatformPackage);
        }

        /// <summary>
        /// Resolves under any root, not only Packages; cross-platform packages end in .dll and
        /// others in .exe, so Foo gives Foo\Foo.dll or Foo\Foo.exe under that root.
        /// </summary>
        public string ExePath(string packagesRoot, string packageName, bool isCrossPlatformPackage)
        {
            var fileExtension = isCrossPlatformPackage ? "dll" : "exe";
            return Path.Combine(packagesRoot, packageName, $"{packageName}.{fileExtension}");
        }
    }
}
