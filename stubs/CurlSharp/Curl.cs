// Stand-in for the CurlSharp binding to libcurl, which NuGet does not serve here. It holds only
// what UpgradeWrap calls: the global init and cleanup of the machine's libcurl (libcurl.so.4).
using System.Runtime.InteropServices;

namespace CurlSharp
{
    public enum CurlInitFlag
    {
        All = 3
    }

    public static class Curl
    {
        [DllImport("libcurl.so.4")]
        private static extern int curl_global_init(int flags);

        [DllImport("libcurl.so.4")]
        private static extern void curl_global_cleanup();

        public static int GlobalInit(CurlInitFlag flags)
        {
            return curl_global_init((int)flags);
        }

        public static void GlobalCleanup()
        {
            curl_global_cleanup();
        }
    }
}
