using System.Reflection;

namespace Syromex.UpgradeWrap.Helpers
{
    /// <summary>
    /// A module's entry in the Response and Parameter records: the fields of UpgradeFileParamOld
    /// under the same names, with force_upgrade as a number, and what the caller adds to it.
    /// </summary>
    [Obfuscation]
    public class ModuleUpgradeInfo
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
        public int force_upgrade { get; set; }
        public string force_condition { get; set; }
        public string upgrade_sku { get; set; }

        public bool isInstalled { get; set; }
        public string installArguments { get; set; }
        public string module_name { get; set; }
    }
}
