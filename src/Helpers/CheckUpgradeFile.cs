/*
 * Holds the fields of an upgrade-check JSON file, every value kept as text with no numeric or
 * boolean parsing. ReadCheckUpgradeFileToJson fills it from disk, and NewParam2OldParam copies six
 * of its fields into an UpgradeFileParamOld.
 */
using System.Reflection;

namespace Syromex.UpgradeWrap.Helpers
{
    [Obfuscation]
    public class CheckUpgradeFile
    {
        public string brand { get; set; }
        public string client_sign { get; set; }
        public string email { get; set; }
        /// <summary>
        /// NewParam2OldParam reads the full_* fields for download, hash and size and never the
        /// patch_* ones.
        /// </summary>
        public string full_md5 { get; set; }
        public string full_size { get; set; }
        public string full_url { get; set; }
        public string ig_force_limit { get; set; }
        public string is_force { get; set; }
        public string ok_path { get; set; }
        public string old_md5 { get; set; }
        public string old_path { get; set; }
        public string old_version { get; set; }
        public string patch_md5 { get; set; }
        public string patch_size { get; set; }
        public string patch_url { get; set; }
        public string pid { get; set; }
        public string remind_freq { get; set; }
        public string skipped { get; set; }
        public string version { get; set; }
        public string whats_new_content { get; set; }
        public string whats_new_title { get; set; }
        public string wsid { get; set; }
    }
}
