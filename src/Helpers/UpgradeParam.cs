/*
 * Shapes the request and reply JSON for single and batch upgrade checks. UpgradeParams is
 * serialized by toString for the native check calls. A single reply deserializes into
 * UpgradeResult with a nested UpResult. A batch reply goes through MultiUpgradeResult.setJsonStr,
 * which splits the "result" object into one UpgradeResult per key.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Reflection;

namespace Syromex.UpgradeWrap.Helpers
{
    [Obfuscation]
    public class UpgradeParams
    {
        /// <summary>
        /// Only Brand and Platform get non-empty defaults, so callers such as Init, which set just
        /// Pid and Name, still send all seven keys with a fixed brand and platform.
        /// </summary>
        public UpgradeParams()
        {
            this.Pid = "";
            this.Version = "";
            this.Brand = "Syromex";
            this.Name = "";
            this.Wsid = "";
            this.Platform = "win_x86";
            this.Email = "";
        }

        //arr["pid"],arr["version"],arr["brand"],arr["name"],arr["wsid"]
        public string Pid { get; set; }
        public string Version { get; set; }
        public string Brand { get; set; }
        public string Name { get; set; }
        public string Wsid { get; set; }
        public string Platform { get; set; }
        public string Email { get; set; }

        public string toString()
        {
            var dict = new Dictionary<string, string>();
            dict.Add("pid", Pid);
            dict.Add("version", Version);
            dict.Add("brand", Brand);
            dict.Add("name", Name);
            dict.Add("wsid", Wsid);
            dict.Add("platform", Platform);
            dict.Add("email", Email);
            string jsonparam = JsonConvert.SerializeObject(dict);
            return jsonparam;
        }

        /// <summary>
        /// After this, toString writes JSON null for every key instead of the constructor's empty
        /// strings.
        /// </summary>
        public void Clear()
        {
            Pid = null;
            Version = null;
            Brand = null;
            Name = null;
            Wsid = null;
            Platform = null;
            Email = null;
        }
    }

    [Obfuscation]
    public class UpgradeResult
    {
        public string Errcode { get; set; }
        public string Errmsg { get; set; }
        public UpResult Result { get; set; }

        public void Clear()
        {
            Errcode = null;
            Errmsg = null;
            Result.Clear();
        }
    }

    [Obfuscation]
    public class UpResult
    {
        public string Needupgrade { get; set; }
        public string Forceupgrade { get; set; }
        public string UpgradeVersion { get; set; }
        public string PackageSize { get; set; }
        public string Path { get; set; }

        public void Clear()
        {
            Needupgrade = null;
            Forceupgrade = null;
            UpgradeVersion = null;
            PackageSize = null;
            Path = null;
        }
    }

    [Obfuscation]
    public class MultiUpgradeResult
    {
        public string JsonStr { get; set; }
        public string Errcode { get; set; }
        public string Errmsg { get; set; }

        /// <summary>
        /// A field, not a property; it is created in the constructor so setJsonStr can add to it
        /// directly.
        /// </summary>
        public Dictionary<string, UpgradeResult> Result;

        public MultiUpgradeResult()
        {
            Result = new Dictionary<string, UpgradeResult>();
        }

        /// <summary>
        /// JObject.Parse throws on malformed text. A missing errcode or errmsg throws when ToString
        /// is called on the null token, and a missing "result" fails in the foreach.
        /// </summary>
        public void setJsonStr(string jsonStr)
        {
            JsonStr = jsonStr;
            JObject obj = JObject.Parse(jsonStr);
            Errcode = obj["errcode"].ToString();
            Errmsg = obj["errmsg"].ToString();
            IDictionary<string, JToken> resultDict = (JObject)obj["result"];

            // Example: {"errcode":0,"errmsg":"","result":{"a":{…},"b":{…}}} yields entries "a" and
            // "b", and Errcode "0". Calling setJsonStr twice on one instance throws on the
            // repeated keys.
            foreach (KeyValuePair<string, JToken> keyvalue in resultDict)
            {
                string key = keyvalue.Key;
                string resultJson = keyvalue.Value.ToString();
                UpgradeResult r = JsonConvert.DeserializeObject<UpgradeResult>(resultJson);
                Result.Add(key, r);
            }
        }
    }
}
