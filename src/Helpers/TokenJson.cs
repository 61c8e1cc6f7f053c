/*
 * A code and msg pair with a nested TokenJsonData that keeps access_token, expires_in, scope and
 * token_type, all as strings.
 */
using System.Reflection;
using Newtonsoft.Json;

namespace Syromex.UpgradeWrap.Helpers
{
    [Obfuscation]
    public class TokenJson
    {
        public string code { get; set; }
        public TokenJsonData data { get; set; }
        public string msg { get; set; }
    }

    [Obfuscation]
    public class TokenJsonData
    {
        public string access_token { get; set; }
        public string expires_in { get; set; }
        public string scope { get; set; }
        public string token_type { get; set; }


    }

}
