// Stand-in for the System.Net.Http.WinHttpHandler package, which needs Windows' winhttp.dll: a
// handler of that name that hands every request on to HttpClientHandler.
namespace System.Net.Http
{
    public class WinHttpHandler : HttpClientHandler
    {
    }
}
