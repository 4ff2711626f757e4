/*
 * Plugin entry point whose Load creates a new DownloaderApi on every call.
 */
namespace Branoria.MtProxy.Api
{
    using Branoria.RapidScope.Plugin;

    public class DownloaderApiProvider : IMtProxyApiProvider
    {
        public IMtProxyApi Load()
        {
            return new DownloaderApi();
        }
    }
}
