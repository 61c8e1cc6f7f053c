/*
 * Defines the request and reply shapes for package downloads, plus a legacy upgrade record.
 * DownloadParams is turned into a JSON string by toString and passed to the native download call.
 * That call's JSON reply is deserialized into DownloadResult with its nested DoResult.
 * UpgradeFileParamOld is built from a CheckUpgradeFile by NewParam2OldParam. Each toString fills a
 * Dictionary and serializes it with Json.NET, so the key literals there, not the property names,
 * decide the output keys. The Clear methods set fields back to null so an instance can be
 * refilled.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Reflection;

namespace Syromex.UpgradeWrap.Helpers
{
    [Obfuscation]
    public class UpgradeFileParamOld
    {
        public string version_id { get; set; }
        public string module_id { get; set; }
        public string module_version_code { get; set; }
        public string module_version_name { get; set; }
        public string download_site { get; set; }
        public string file_md5 { get; set; }
        public string file_size { get; set; }
        public string file_ext { get; set; }
        public string module_whatsnew { get; set; }
        public string module_whatsnew_html { get; set; }
        public string release_date { get; set; }
        public string force_upgrade { get; set; }
        public string force_condition { get; set; }
        public string upgrade_sku { get; set; }

        /// <summary>
        /// Every string starts as empty text rather than null, so toString emits "" for unset
        /// fields, while file_ext and release_date get fixed defaults. Object initializers such as
        /// the one in NewParam2OldParam run after this and override only the fields they name.
        /// </summary>
        public UpgradeFileParamOld()
        {
            version_id = "";
            module_id = "";
            module_version_code = "";
            module_version_name = "";
            download_site = "";
            file_md5 = "";
            file_size = "";
            file_ext = "exe";
            module_whatsnew = "";
            module_whatsnew_html = "";
            release_date = "2000.01.01";
            force_upgrade = "";
            force_condition = "";
            upgrade_sku = "";
        }

        public string toString()
        {
            // Dictionary.Add throws on a repeated key, so each key literal below must stay unique.
            var dict = new Dictionary<string, string>();
            dict.Add("version_id", version_id);
            dict.Add("module_id", module_id);
            dict.Add("module_version_code", module_version_code);
            dict.Add("module_version_name", module_version_name);
            dict.Add("download_site", download_site);
            dict.Add("file_md5", file_md5);
            dict.Add("file_size", file_size);
            dict.Add("file_ext", file_ext);
            dict.Add("module_whatsnew", module_whatsnew);
            dict.Add("module_whatsnew_html", module_whatsnew_html);
            dict.Add("release_date", release_date);
            dict.Add("force_upgrade", force_upgrade);
            dict.Add("force_condition", force_condition);
            dict.Add("upgrade_sku", upgrade_sku);
            string jsonparam = JsonConvert.SerializeObject(dict);
            return jsonparam;
        }
    }

    [Obfuscation]
    public class DownloadParams
    {
        //arr["pid"],arr["version"],arr["path"]
        public string Pid { get; set; }
        public string Version { get; set; }
        public string Path { get; set; }
        /// <summary>
        /// LocadPath stays local: toString sends only pid, version and path.
        /// </summary>
        public string LocadPath { get; set; }

        public string toString()
        {
            var dict = new Dictionary<string, string>();
            dict.Add("pid", Pid);
            dict.Add("version", Version);
            dict.Add("path", Path);
            string jsonparam = JsonConvert.SerializeObject(dict);
            return jsonparam;
        }

        public void Clear()
        {
            Pid = null;
            Version = null;
            Path = null;
            LocadPath = null;
        }
    }

    [Obfuscation]
    public class DownloadResult
    {
        public string Errcode { get; set; }
        public string Errmsg { get; set; }
        /// <summary>
        /// Filled from the "result" object when the native reply text is deserialized into this
        /// class.
        /// </summary>
        public DoResult Result { get; set; }

        public void Clear()
        {
            Errcode = null;
            Errmsg = null;
            Result.Clear();
        }
    }

    [Obfuscation]
    public class DoResult
    {
        public string Version { get; set; }
        public string Downloaded { get; set; }
        public string Path { get; set; }

        public void Clear()
        {
            Version = null;
            Downloaded = null;
            Path = null;
        }
    }
}
