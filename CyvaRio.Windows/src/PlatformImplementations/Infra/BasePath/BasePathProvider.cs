/*
 * Supplies the agent's base path as the current AppDomain's base directory, which is read on first
 * access and then cached by Lazy.
 */
using CyvaRio.Infra.FileAbstraction;

namespace CyvaRio.Windows.PlatformImplementations.Infra.BasePath
{
    public class BasePathProvider : IBasePathProvider
    {
        private readonly Lazy<string> _basePath;

        public BasePathProvider()
        {
            _basePath = new Lazy<string>(GetBasePath);
        }

        public string BasePath => _basePath.Value;

        private static string GetBasePath() => AppDomain.CurrentDomain.BaseDirectory;
    }
}
