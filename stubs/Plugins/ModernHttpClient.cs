// Stand-in for ModernHttpClient: the "native" handler is the platform's own HttpClientHandler, certificate checks
// left as they are.
using System.Net.Http;

namespace ModernHttpClient
{
    public class NativeMessageHandler : HttpClientHandler
    {
    }
}
