/*
 * Plain container of three string properties: code, msg and data.
 */
using System.Reflection;

namespace Syromex.UpgradeWrap.Helpers
{
    [Obfuscation]
    public class ReportReturn
    {
        public string code { get; set; }
        public string msg { get; set; }
        public string data { get; set; }
    }
}
