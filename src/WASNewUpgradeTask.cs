/*
 * Checks for updates to a set of installed modules and records what can be downloaded. The
 * constructor assembles the request parameters: method, app, SKU, language and the
 * module-to-version map as JSON. OnWork signs them, maps each module name to a product id for the
 * current SKU via PidConfig.cfg, and runs one multi-product check through UpgradeWasHelpers.
 * CheckResponse2 turns the results into download parameters, an UpgradeParams.cfg file, and either
 * a saved record or the UpgradeInfos list. The CheckResponse overloads parse a single JSON reply
 * instead, and IsAutoUpgrade reports whether any module asked to be upgraded.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Text;
using System.Diagnostics;
using Syromex.UpgradeWrap.Tasks;
using Syromex.UpgradeWrap.Helpers;
using Newtonsoft.Json;
using System.IO;
using Newtonsoft.Json.Linq;
using CurlSharp;
using System.Security.Cryptography;

namespace Syromex.UpgradeWrap
{
    class WASNewUpgradeTask : AsyncTask
    {
        /// <summary>
        /// Prepended to the signed text and, while sendkeyparam is true, also sent as the key
        /// parameter.
        /// </summary>
        internal const string key = "YOUR_API_KEY";
        private bool sendkeyparam = true;
        /// <summary>
        /// Appended after the serialized parameters when computing the vc signature.
        /// </summary>
        private const string fingerprint = "YOUR_FINGERPRINT";

        private const string key1 = "YOUR_KEY_1";
        private const string key2 = "YOUR_KEY_2";
        private const string key3 = "YOUR_KEY_3";

        /// <summary>
        /// Sent as the method parameter.
        /// </summary>
        private string method = "app.version.upgrade";
        private bool autofingerprint;
        private bool autotimestamp;
        private string baseUrl;
        private List<RequestParameter> parameters;
        /// <summary>
        /// The last signature computed by AutoTimestampAndFingerPrint.
        /// </summary>
        private string requestvc;
        private List<ModuleUpgradeInfo> upgradeInfos;
        /// <summary>
        /// Accumulates response text written by OnGetWriteData.
        /// </summary>
        private string strResponse;
        private string appId;
        /// <summary>
        /// Static and overwritten by every constructor, so all instances share the language of the
        /// most recently constructed one; OnWork logs it from here.
        /// </summary>
        public static  string language ;

        private string sku;

        // 是否自动下载  1是，0否
        private bool isAutoUpgrade;
        private bool isSaveResponse;
        private int  timeoutSec ;

        /// <summary>
        /// Copy of the caller's map from module name to installed version, so later changes to the
        /// caller's dictionary do not affect the task.
        /// </summary>
        private Dictionary<string, string> moduleIdVer;

        public WASNewUpgradeTask(string appId, string lang, string sku, Dictionary<string, string> moduleId2Ver, int timeoutSec, bool isSaveResponse,
            bool autofingerprint = true, bool autotimestamp = true)
        {
            // Ends in "?" so BuildRequestUrl can append the query pairs directly.
            this.baseUrl = "http://update-api.example/v1/?";
            this.autofingerprint = autofingerprint;
            this.autotimestamp = autotimestamp;
            this.isSaveResponse = isSaveResponse;
            parameters = new List<RequestParameter>();
            moduleIdVer = new Dictionary<string, string>(moduleId2Ver);
            this.appId = appId;
            this.sku = sku;
            parameters.Add(new RequestParameter("method", method));
            parameters.Add(new RequestParameter("app_id", appId));
            parameters.Add(new RequestParameter("sku_type", sku));
            parameters.Add(new RequestParameter("lang", lang));

            language = lang;
            // The whole module map goes out as one parameter holding indented, multi-line JSON.
            string moduleIdJson = JsonConvert.SerializeObject(moduleId2Ver, Formatting.Indented);
            parameters.Add(new RequestParameter("module_id", moduleIdJson));
        }

        protected override bool OnWork(object workUserState)
        {
            bool result = false;
            StepCount = 2;
            // Signing happens here, so the timestamp, key and vc parameters are added each time
            // OnWork runs.
            AutoTimestampAndFingerPrint();
            IncStep();

            StepCount += 2;
            UpgradeWasHelpers wasHelper = new UpgradeWasHelpers();
            List<UpgradeParams> paramsList = new List<UpgradeParams>();
            Dictionary<string, string> pidAndName = new Dictionary<string, string>();  //<pid : name>

            string productsInfoPath = "PidConfig.cfg";
            // Maps each product name to its SKU-to-pid table. Every module name known to
            // ProductsPidAndName must have an entry here, or the indexer below throws
            // KeyNotFoundException.
            Dictionary<string, Dictionary<string, string>> skuInfo = UpgradeWasHelpers.ReadPidConfigFileToJson(productsInfoPath);        // <name:<sku : pid> >

            Trace.WriteLine("--------------------- Language = " + language);
            Trace.WriteLine("--------------------- Sku = : " + sku);
            Trace.WriteLine("Query the number of updated products : " + moduleIdVer.Count);
            foreach (var item in this.moduleIdVer)
            {
                string appName = item.Key;
                Trace.WriteLine(" app name is : " + appName);

                // Modules not known to ProductsPidAndName are skipped and never reach the check.
                if (wasHelper.ProductsPidAndName.ContainsKey(appName))
                {
                    UpgradeParams upgradeParams = wasHelper.ProductsPidAndName[appName];
                    Dictionary<string, string> productSku = skuInfo[appName];
                    if (productSku.ContainsKey(sku))
                    {
                        upgradeParams.Pid = productSku[sku];
                    }
                    else 
                    {
                        Trace.WriteLine( " The sku  not found : " + sku);
                        //未查找到的所有svg 都是默认使用   sku-ween
                        upgradeParams.Pid = productSku["sku-ween"];
                    }
                    upgradeParams.Version = item.Value;

                    paramsList.Add(upgradeParams);

                    // Reverse map used by CheckResponse2 to find the module name from the pid in
                    // each result file. Add throws ArgumentException if two modules resolve to the
                    // same pid.
                    pidAndName.Add(upgradeParams.Pid, item.Key);

                    Trace.WriteLine("   Name    : " + upgradeParams.Name);
                    Trace.WriteLine("   Pid     : " + upgradeParams.Pid);
                    Trace.WriteLine("   Version : " + upgradeParams.Version);
                }
            }

            // One call checks all selected products; its result decides success and the label of
            // the tracked event.
            MultiUpgradeResult multiResult = UpgradeWasHelpers.CheckUpgradeMultiSync(paramsList);
            result = CheckResponse2(multiResult, pidAndName);
            if (result)
            {
                UpgradeGATracker.Instance.TrackEvent("Update_Behaviour", "ToolkitCheckedUpdate", "Success");
            }
            else
            {
                UpgradeGATracker.Instance.TrackEvent("Update_Behaviour", "ToolkitCheckedUpdate", "Fail");
            }
                
            

            return result;

        }



        protected virtual bool CheckResponse2(MultiUpgradeResult response, Dictionary<string, string> pidAndName)
        {
            bool result = false;


            Trace.WriteLine(response, "AppNewUpgradeTask.CheckResponse");

            // Errcode "0" means success. Any other code must be numeric, since Convert.ToInt32
            // throws on non-numeric text.
            if (response.Errcode == "0")
            {
                Dictionary<string, UpgradeResult> singleResult = response.Result;
                string myJson = "[";
                // DownloadParamsDict is static and shared. Clearing it first drops entries from an
                // earlier check and avoids duplicate-key errors on Add below.
                UpgradeWasHelpers.DownloadParamsDict.Clear();
                foreach (var item in singleResult)
                {
                    // Results without a path are logged and skipped, so they add nothing to the
                    // JSON, the dictionary or the upgrade flag.
                    if (String.IsNullOrEmpty(item.Value.Result.Path))  
                    {
                        Trace.WriteLine(item, "AppNewUpgradeTask.CheckResponse");
                        continue;
                    }
                    string upgradeCheckFile = item.Value.Result.Path;
                    CheckUpgradeFile checkupdateinfo = UpgradeWasHelpers.ReadCheckUpgradeFileToJson(upgradeCheckFile);                  
                    // The pid read from the result file must be one that OnWork put into
                    // pidAndName, otherwise this lookup throws.
                    string appName =  pidAndName[checkupdateinfo.pid];

                    // 这是 UI 升级时的调用方式， 此处模拟新参数
                    DownloadParams myDownloadParams = new DownloadParams();
                    myDownloadParams.Path = item.Value.Result.Path;
                    myDownloadParams.Pid = checkupdateinfo.pid;
                    // Stores the module's currently installed version, found by going from pid to
                    // name to the version passed at construction.
                    myDownloadParams.Version = this.moduleIdVer[pidAndName[checkupdateinfo.pid]];     //ui 需要的时 增加一个升级包的版本号

                    myDownloadParams.LocadPath = checkupdateinfo.ok_path;

                    UpgradeWasHelpers.DownloadParamsDict.Add(appName, myDownloadParams);
                    string upgradeJson = UpgradeWasHelpers.NewParam2OldParam(appName, checkupdateinfo).toString();

                    // Each converted entry is followed by a comma, so the text reads
                    // "[{...},{...}," before the closing bracket is added.
                    myJson += upgradeJson + ",";
                    if (item.Value.Result.Needupgrade == "1") {
                        // One entry with Needupgrade "1" is enough to set the flag, and nothing
                        // here clears it.
                        this.isAutoUpgrade = true;
                    }
                }

                string appidFolderPath = RecordFileHelper.AppIdPath;


                string upgradeInfoPath = Path.Combine(appidFolderPath, "UpgradeParams.cfg");
                // Silent mode is chosen only when exactly one module was queried.
                bool isSilent = (this.moduleIdVer.Count == 1) ? true : false;
                // Called before the JSON array is parsed, so it runs even when parsing or saving
                // fails below.
                UpgradeWasHelpers.writeUpgradeParamsJson(upgradeInfoPath, isSilent);

                myJson += "]";
                JArray myUpgradejarray = JArray.Parse(myJson);
                if (myUpgradejarray != null)
                {
                    if (this.isSaveResponse)
                    {
                        try
                        {
                            RecordFileHelper.WriteWebModuleUpdatedInfo(myUpgradejarray);
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine(ex, "AppNewUpgradeTask.CheckResponse.Exception");
                            // A failure to save turns the whole check into a failure, even though
                            // the server reported success.
                            return false;
                        }
                    }
                    else
                    {
                        // When not saving, the parsed entries are kept for the UpgradeInfos
                        // property.
                        upgradeInfos = myUpgradejarray.ToObject<List<ModuleUpgradeInfo>>();
                    }
                }
                result = true;
            }
            else
            {
                ErrorCode = Convert.ToInt32(response.Errcode);
                ErrorText = response.Errmsg;
                result = false;
            }

            return result;
        }


        /// <summary>
        /// Parses a single raw JSON reply. An "error" object sets ErrorCode and ErrorText and
        /// fails; otherwise the parsed object goes to the JObject overload. Returns false when the
        /// text cannot be parsed even after the one repair attempt.
        /// </summary>
        protected virtual bool CheckResponse(string response)
        {
            bool result = false;


            Trace.WriteLine(response, "AppNewUpgradeTask.CheckResponse");

            JsonSerializerSettings settings = new JsonSerializerSettings();

            settings.DateTimeZoneHandling = DateTimeZoneHandling.Utc;

            settings.DateFormatHandling = DateFormatHandling.IsoDateFormat;

            // DateParseHandling.None leaves date-like strings as strings instead of converting
            // them to dates.
            settings.DateParseHandling = DateParseHandling.None;

            bool retryFullResposne = false;

            JObject jresponse = null;
            while (true)
            {
                try
                {
                    // The cast throws when the top-level value is not an object, and that case is
                    // caught like a parse error.
                    jresponse = (JObject)JsonConvert.DeserializeObject(response, settings);
                }
                catch (Exception ex)
                {
                    ErrorText = ex.Message;

                    Trace.WriteLine(ex, "AppNewUpgradeTask.CheckResponse.Exception");

                    // One repair attempt for trailing junk: text that starts with "{" but does not
                    // end with "}" is cut after its last "}" and parsed again. Example: {"a":1}xyz
                    // becomes {"a":1}. The retry flag prevents a second cut.
                    if (!retryFullResposne && response.StartsWith("{", StringComparison.Ordinal) && !response.EndsWith("}", StringComparison.Ordinal))
                    {
                        retryFullResposne = true;
                        int lastIndex = response.LastIndexOf("}");
                        if (lastIndex > 0)
                        {
                            response = response.Substring(0, lastIndex + 1);
                            continue;
                        }
                    }
                }
                // Reached after a successful parse or when no repair applies; in the second case
                // jresponse stays null and the method returns false.
                break;
            }

            if (jresponse != null)
            {
                JObject jerror = (JObject)jresponse["error"];
                if (jerror != null)
                {
                    ErrorCode = Convert.ToInt32(jerror["code"]);
                    ErrorText = jerror["msg"].ToString();
                    result = false;
                }
                else
                {
                    result = CheckResponse(jresponse);
                }
            }

            return result;
        }
        
        /// <summary>
        /// Takes the "modules" array and either saves it through RecordFileHelper or keeps it for
        /// UpgradeInfos; a non-zero "is_upgrade" sets IsAutoUpgrade. Returns true in every case,
        /// including when neither key is present.
        /// </summary>
        protected virtual bool CheckResponse(JObject jresponse)
        {
            JArray modules = jresponse["modules"] as JArray;
            if (modules != null)
            {
                if (isSaveResponse)
                {
                    RecordFileHelper.WriteWebModuleUpdatedInfo(modules);
                }
                else
                {
                    upgradeInfos = modules.ToObject<List<ModuleUpgradeInfo>>();
                }

            }
            if (jresponse["is_upgrade"] != null)    //不能通过Count来判断，因为不同点存在lan资源包，但is_upgrade却是0，
            {
                int isUpgrade = jresponse.Value<int>("is_upgrade");
                if (isUpgrade != 0)
                {
                    this.isAutoUpgrade = true;
                    
                }
            }
            return true;
        }

        private int OnGetWriteData(byte[] buf, int size, int nmemb, object extraData)
        {
            // Write callback in the CurlSharp form. It appends the chunk, decoded as UTF-8, to
            // strResponse and returns size * nmemb to report the whole chunk as consumed.
            strResponse += Encoding.UTF8.GetString(buf);
            return size * nmemb;
        }


        private static int ParamComparer(JProperty a, JProperty b)
        {
            // A culture-aware comparison under the invariant culture, not an ordinal one, decides
            // the parameter order that the signature covers.
            return string.Compare(a.Name, b.Name, StringComparison.InvariantCulture);
        }

        /// <summary>
        /// Signs and then builds the URL. Each call appends another timestamp, key and vc to the
        /// parameter list, so calling it twice or after OnWork leaves duplicates in the list and in
        /// later signatures.
        /// </summary>
        public string BuildRequestUrl()
        {
            AutoTimestampAndFingerPrint();
            int postCount, fileCount;
            return BuildRequestUrl(out postCount, out fileCount);
        }

        protected string BuildRequestUrl(out int postCount, out int fileCount)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(this.baseUrl);
            int i = 0;
            postCount = 0;
            fileCount = 0;
            foreach (var p in parameters)
            {
                // Non-post parameters become escaped name=value pairs joined by "&", for example
                // "?method=app.version.upgrade&app_id=..." after the base URL.
                if (!p.Post)
                {
                    if (i > 0)
                        sb.Append('&');
                    sb.AppendFormat("{0}={1}",
                        Uri.EscapeDataString(p.Name),
                        Uri.EscapeDataString(Convert.ToString(p.Value)));
                    i++;
                }
                else
                {
                    postCount++;
                    RequestFileParameter fileParam = p as RequestFileParameter;
                    // Only non-empty file parameters count as files, and each one adds a progress
                    // step.
                    if (fileParam != null && !fileParam.IsEmpty)
                    {
                        fileCount++;
                        IncStepCount();
                    }
                }
            }
            return sb.ToString();
        }

        protected void AutoTimestampAndFingerPrint() {
            if (autotimestamp)
            {
                // Added before sorting, so the timestamp is sorted into place and covered by the
                // signature.
                long epoch = OnlineDateTime.UtcNow.ToEpoch();
                parameters.Add(new RequestParameter("timestamp", epoch.ToString()));
            }
            if (autofingerprint)
            {
                // Sorting by name makes the signed text independent of the order in which
                // parameters were added.
                parameters.Sort(ParamComparer);
                StringBuilder sb = new StringBuilder();
                sb.Append(key);
                SerializeParameters(parameters, sb);
                sb.Append(fingerprint);
                // The signed text is key + "{" + the parameters as compact JSON properties joined
                // by "," + "}" + fingerprint, hashed with HashHelper.ComputeMD5 over its UTF-8
                // form.
                string vc = HashHelper.ComputeMD5(sb.ToString(), Encoding.UTF8);
                this.requestvc = vc;
                // key and vc are added after sorting and hashing, so they sit at the end of the
                // list and are not part of this signature.
                if (sendkeyparam)
                    parameters.Add(new RequestParameter("key", key));
                parameters.Add(new RequestParameter("vc", vc));
            }
        }

        private void SerializeParameters(IList<RequestParameter> properties, StringBuilder builder)
        {
            builder.Append("{");
            int i = 0;
            foreach (var property in properties)
            {
                // Empty parameters and those with a JSON null value are left out of the signed
                // text, so they do not affect vc.
                if (!property.IsEmpty && property.Value.Type != JTokenType.Null)
                {
                    if (i > 0)
                        builder.Append(',');
                    builder.Append(property.ToString(Formatting.None));
                    i++;
                }
            }
            builder.Append("}");
        }


        /// <summary>
        /// True once any module result asked for an upgrade; no method of this class resets it.
        /// </summary>
        public bool IsAutoUpgrade { get { return isAutoUpgrade; } }

        /// <summary>
        /// Stays null unless a successful response is handled with isSaveResponse off.
        /// </summary>
        public List<ModuleUpgradeInfo> UpgradeInfos { get { return upgradeInfos; } }


    }
}
