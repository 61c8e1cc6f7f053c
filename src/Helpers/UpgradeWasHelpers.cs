/*
 * Wraps a native upgrade library and the local JSON files used around it. The static check and
 * download methods serialize a parameter object to JSON, pass it with a fixed-size StringBuilder
 * to the P/Invoke entry points, and deserialize the text written back. Other helpers read an
 * upgrade-check file and a pid config, and read or write the shared static DownloadParamsDict,
 * with optional merging on write. DataReport posts usage data in two HTTP steps, getting a bearer
 * token first. Switch lookups map module ids and culture names to folder names, product names and
 * three-letter codes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Syromex.UpgradeWrap.Helpers
{
    public class UpgradeWasHelpers
    {
        /// <summary>
        /// Native code calls this during download_package_c with a progress value and the context
        /// pointer that was passed in; the caller must keep the delegate instance reachable until
        /// that call returns, because the marshaled function pointer does not keep it alive.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void ProgressCallback(UInt32 progress, IntPtr contex);
        private static readonly object SLocker = new object();
        /// <summary>
        /// 检查公司内升级接口
        /// </summary>
        /// <param name="param"> 请求参数 arr["pid"],arr["version"],arr["brand"],arr["name"],arr["wsid"] </param>
        /// <param name="ret_str"> 返回 uint 错误代码，为 0 表示成功 </param>
        [DllImport("wsUpgrade.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        public static extern int check_upgrade_c([MarshalAs(UnmanagedType.LPWStr)] string param, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder ret_str, int ret_buf_len);
        /// <summary>
        /// 批量检查升级接口函数同步方式,
        /// </summary>
        [DllImport("wsUpgrade.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        public static extern int check_upgrade_multi_c([MarshalAs(UnmanagedType.LPWStr)] string param, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder ret_str, int ret_buf_len);

        /// <summary>
        /// 下载公司内产品接口
        /// </summary>
        /// <param name="param">请求参数 arr["pid"],arr["version"],arr["path"]。目前只有经典版接口实现下载功能。</param>
        /// <param name="ret_str"> 返回 errcode 为 uint 错误代码，为 0 表示成功 </param>
        [DllImport("wsUpgrade.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        public static extern int download_package_c([MarshalAs(UnmanagedType.LPWStr)] string param, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder ret_str, 
            int ret_buf_len, ProgressCallback callback,IntPtr contex);


        /// <summary>
        /// 停止下载
        /// </summary>
        [DllImport("wsUpgrade.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        public static extern void stop();
        /// <summary>
        /// Per-instance map from module id to the pid and display name used for upgrade checks;
        /// Init fills it with Add, so calling Init a second time on the same instance would throw
        /// on the existing keys.
        /// </summary>
        public Dictionary<string, UpgradeParams> ProductsPidAndName = new Dictionary<string, UpgradeParams>();

        public UpgradeWasHelpers()
        {
            Init();
        }

        protected void Init()
        {
            // InstallLoadPath and OldProduct2NewProduct switch on these same module id strings.
            // The toolkit and password manager ids get an empty folder there, and recovery and
            // password manager get an empty product name.
            ProductsPidAndName.Add("com.syromex.drfonewin.toolkit", new UpgradeParams() { Pid = "3360", Name = "ToolKit" });
            ProductsPidAndName.Add("com.syromex.drfonewin.clone", new UpgradeParams() { Pid = "3368", Name = "Switch" });
            ProductsPidAndName.Add("com.syromex.drfonewin.transfer", new UpgradeParams() { Pid = "3367", Name = "Transfer" });
            ProductsPidAndName.Add("com.syromex.drfonewin.backup", new UpgradeParams() { Pid = "3369", Name = "Backup" });
            ProductsPidAndName.Add("com.syromex.drfonewin.repair", new UpgradeParams() { Pid = "3371", Name = "Repair" });
            ProductsPidAndName.Add("com.syromex.drfonewin.recovery", new UpgradeParams() { Pid = "3366", Name = "Recover" });
            ProductsPidAndName.Add("com.syromex.drfonewin.unlock", new UpgradeParams() { Pid = "3372", Name = "Unlock" });
            ProductsPidAndName.Add("com.syromex.drfonewin.socialapp", new UpgradeParams() { Pid = "4376", Name = "Socialapp" });
            ProductsPidAndName.Add("com.syromex.drfonewin.eraser", new UpgradeParams() { Pid = "3370", Name = "Eraser" });
            ProductsPidAndName.Add("com.syromex.drfonewin.virtuallocation", new UpgradeParams() { Pid = "5763", Name = "VirtualLocation" });
            ProductsPidAndName.Add("com.syromex.drfonewin.passwordmanager", new UpgradeParams() { Pid = "10900", Name = "PasswordManager" });
            ReadPidConfigFileToJson();
        }

        /// <summary>
        /// The result is read only from the text the native call writes into the 1024-character
        /// buffer; an empty buffer or invalid JSON leaves res null.
        /// </summary>
        public static UpgradeResult CheckUpgradeSync(UpgradeParams param)
        {
            UpgradeResult res = null;
            string jsonParam = param.toString();
            StringBuilder retStr = new StringBuilder(1024);
            check_upgrade_c(jsonParam, retStr, 1024);
            try
            {
                res = JsonConvert.DeserializeObject<UpgradeResult>(retStr.ToString());
            }
            catch (Exception e)
            {
            }
            return res;
        }

        /// <summary>
        /// Builds the request by appending each product's JSON object in turn, so two products give
        /// {…}{…} and an empty list leaves jsonParam null. The 8192-character reply is traced, then
        /// parsed by setJsonStr, which throws rather than returning null on unparsable text.
        /// </summary>
        public static MultiUpgradeResult CheckUpgradeMultiSync(List<UpgradeParams> param)
        {
            string jsonParam = null;
            foreach (UpgradeParams p in param)
            {
                jsonParam += p.toString();
            }
            StringBuilder retStr = new StringBuilder(8192);
            check_upgrade_multi_c(jsonParam, retStr, 8192);
            Trace.WriteLine("MultiUpgrade Result : " + retStr);
            MultiUpgradeResult res = new MultiUpgradeResult();
            res.setJsonStr(retStr.ToString());
            return res;
        }

        /// <summary>
        /// Blocks until download_package_c returns, with callback receiving progress in the
        /// meantime and IntPtr.Zero as its context. As with CheckUpgradeSync, an empty or
        /// unparsable 1024-character reply gives null.
        /// </summary>
        public static DownloadResult DownloadPackgeSync(DownloadParams param,ProgressCallback callback)
        {
            DownloadResult res = null;
            string jsonParam = param.toString();
            StringBuilder retStr = new StringBuilder(1024);
            download_package_c(jsonParam, retStr, 1024, callback, IntPtr.Zero);
            try
            {
                res = JsonConvert.DeserializeObject<DownloadResult>(retStr.ToString());
            }
            catch (Exception e)
            {
            }
            return res;
        }


        /// <summary>
        /// FileShare.ReadWrite lets the file be read while another process holds it open for
        /// writing. Any exception, such as a missing file or bad JSON, is swallowed, and the
        /// freshly constructed empty CheckUpgradeFile is returned.
        /// </summary>
        public static CheckUpgradeFile ReadCheckUpgradeFileToJson(string filePath)
        {
            CheckUpgradeFile res = new CheckUpgradeFile();
            try
            {
                string jsonStr;
                using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    using (var sr = new StreamReader(fs, Encoding.UTF8))
                    {
                        StringBuilder strBuilder = new StringBuilder();
                        while (!sr.EndOfStream)
                        {
                            strBuilder.AppendLine(sr.ReadLine());
                        }
                        jsonStr = strBuilder.ToString();
                    }
                }
                // AppendLine leaves a line break after the last line, so this branch normally runs
                // and cuts everything after the last closing brace: "{…}\r\n" becomes "{…}". With
                // no brace at all, LastIndexOf gives -1, the text becomes empty, and deserializing
                // that gives null.
                if (!jsonStr.EndsWith("}"))
                {
                    int last = jsonStr.LastIndexOf("}", StringComparison.Ordinal);
                    jsonStr = jsonStr.Substring(0, last + 1);
                }
                res = JsonConvert.DeserializeObject<CheckUpgradeFile>(jsonStr);
            }
            catch (Exception e)
            {

            }
            return res;
        }



        /// <summary>
        /// Reads a two-level string map such as {"k":{"name":"value"}}, decoded with
        /// Encoding.Default. The default file name resolves against the current directory. On any
        /// exception the empty dictionary created first is returned, while an empty file
        /// deserializes to null.
        /// </summary>
        public static Dictionary<string, Dictionary<string, String>> ReadPidConfigFileToJson(string filePath = "PidConfig.cfg")
        {
            Dictionary<string, Dictionary<string, String>> res = new Dictionary<string, Dictionary<string, String>>();
            try
            {
                string jsonStr;
                using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    using (var sr = new StreamReader(fs, Encoding.Default))
                    {
                        StringBuilder strBuilder = new StringBuilder();
                        while (!sr.EndOfStream)
                        {
                            strBuilder.AppendLine(sr.ReadLine());
                        }
                        jsonStr = strBuilder.ToString();
                    }
                }
                res = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, String>>>(jsonStr);
            }
            catch (Exception e)
            {

            }
            return res;
        }

        /// <summary>
        /// Copies version into module_version_name; full_url, full_md5 and full_size into
        /// download_site, file_md5 and file_size; whats_new_content into module_whatsnew; and
        /// is_force into force_upgrade. Every other field keeps its constructor default, for
        /// example file_ext "exe".
        /// </summary>
        public static UpgradeFileParamOld NewParam2OldParam(string paramName, CheckUpgradeFile newFileParam)
        {
            return new UpgradeFileParamOld()
            {
                module_id = paramName,
                module_version_name = newFileParam.version,
                download_site = newFileParam.full_url,
                file_md5 = newFileParam.full_md5,
                file_size = newFileParam.full_size,
                module_whatsnew = newFileParam.whats_new_content,
                force_upgrade = newFileParam.is_force
            };
        }

        /// <summary>
        /// Static state shared by the whole process: ReadUpgradeParamsJson replaces it and
        /// writeUpgradeParamsJson writes it out.
        /// </summary>
        public static Dictionary<string, DownloadParams> DownloadParamsDict = new Dictionary<string, DownloadParams>();

        /// <summary>
        /// Swaps in a new dictionary rather than merging. A missing or unreadable file leaves the
        /// previous dictionary in place, but an empty file sets it to null.
        /// </summary>
        public static void ReadUpgradeParamsJson(string filePath)
        {
            try
            {
                string jsonStr;
                using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    using (var sr = new StreamReader(fs, Encoding.Default))
                    {
                        StringBuilder strBuilder = new StringBuilder();
                        while (!sr.EndOfStream)
                        {
                            strBuilder.AppendLine(sr.ReadLine());
                        }
                        jsonStr = strBuilder.ToString();
                    }
                }
                DownloadParamsDict = JsonConvert.DeserializeObject<Dictionary<string, DownloadParams>>(jsonStr);
            }
            catch (Exception e)
            {

            }
        }
        /// <summary>
        /// With isAppend, entries already in the file win for keys present in both places, and only
        /// keys new to the file are added from DownloadParamsDict. When the file does not exist,
        /// it is written as without isAppend.
        /// </summary>
        public static void writeUpgradeParamsJson(string filePath, bool isAppend = false)
        {
            Dictionary<string, DownloadParams> toWrite = DownloadParamsDict;
            if (isAppend)
            {
                if (File.Exists(filePath))
                {
                    string oldText;
                    using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                    {
                        using (var sr = new StreamReader(fs, Encoding.Default))
                        {
                            StringBuilder strBuilder = new StringBuilder();
                            while (!sr.EndOfStream)
                            {
                                strBuilder.AppendLine(sr.ReadLine());
                            }
                            oldText = strBuilder.ToString();
                        }
                    }
                    // The ?? turns an empty file's null result into an empty map so the merge
                    // still runs; invalid JSON throws out of this method, since nothing here
                    // catches it.
                    Dictionary<string, DownloadParams> oldDict = JsonConvert.DeserializeObject<Dictionary<string, DownloadParams>>(oldText) ?? new Dictionary<string, DownloadParams>();

                    // Example: file keys {A,B} and memory keys {B,C} give {A, B from the file, C}.
                    foreach (string key in DownloadParamsDict.Keys)
                    {
                        if (!oldDict.ContainsKey(key))
                           oldDict.Add(key, DownloadParamsDict[key]);
                    }
                    toWrite = oldDict;
                }
            }
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
            using (var fs = new FileStream(filePath, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite, 4096))
            {
                fs.Seek(0, SeekOrigin.Begin);
                string json = JsonConvert.SerializeObject(toWrite, Formatting.Indented);
                using (var sw = new StreamWriter(fs, RecordFileHelper.encoding))
                {
                    sw.Write(json);
                }
            }
            // Runs after both using blocks have closed the stream, so the file handle is released
            // before this call.
            RecordFileHelper.AddSecurityControll2File(filePath);
        }


        /// <summary>
        /// 数据上报接口
        /// </summary>
        /// <returns>数据上报结果 0 为成功</returns>
        public static int DataReport(ReportParams reportParams)
        {
            // Two requests in sequence: a token request with app key and client/product headers,
            // then reportParams.toString() sent with the bearer token. Returns 0 if the report
            // reply has code "0". Returns -1 for any exception from Post (including HTTP error
            // statuses) or a report reply that is null or has another code. Returns -2 for an
            // empty or unparsable reply, or a token reply without code "0".
            string appKey = "YOUR_APP_KEY";
            string appSecret = "YOUR_APP_SECRET";
            string tokenUrl = "https://pc-api.example/v3/user/client/token";
            string dataReportUrl = "https://pc-api.example/v3/product/logs";

            WebHeaderCollection tokenHeader = new WebHeaderCollection();
            tokenHeader.Add("X-App-Key:" + appKey);
            tokenHeader.Add("X-Client-Type:1");
            tokenHeader.Add("X-Client-Sn:" + reportParams.client_sign);
            tokenHeader.Add("X-Prod-Id:" + reportParams.pid);
            tokenHeader.Add("X-Prod-Ver:" + reportParams.version);
            // The app secret travels in the JSON body of the token request, not in a header.
            string postData = "{\"grant_type\":\"client_credentials\",\"app_secret\":\"" + appSecret + "\"}";
            string retStr = string.Empty;
            try
            {
                retStr = Post(tokenUrl, tokenHeader, postData);
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.Message, "DataReport " + e.Source);
                return -1;
            }
            TokenJson token = null;
            if (retStr != string.Empty)
            {
                try
                {
                    token = JsonConvert.DeserializeObject<TokenJson>(retStr);
                }
                catch
                {
                    return -2;
                }

            }
            else
            {
                return -2;
            }

            // Only a token reply whose code is the string "0" goes on to the report request;
            // anything else returns -2 without sending the report.
            if (token != null && token.code == "0")
            {
                WebHeaderCollection reportHeader = new WebHeaderCollection();
                reportHeader.Add("Authorization: Bearer " + token.data.access_token);
                string retReport = string.Empty;
                try
                {
                    retReport = Post(dataReportUrl, reportHeader, reportParams.toString());
                }
                catch (Exception e)
                {
                    Trace.WriteLine(e.Message, "DataReport " + e.Source);
                    return -1;
                }
                if (retReport != string.Empty)
                {
                    ReportReturn retReportReturn = null;
                    try
                    {
                        retReportReturn = JsonConvert.DeserializeObject<ReportReturn>(retReport);
                    }
                    catch
                    {
                        return -2;
                    }
                    if (retReportReturn != null && retReportReturn.code == "0")
                    {
                        return 0;//成功
                    }
                    else
                    {
                        return -1;//服务器错误
                    }
                }
                else
                {
                    return -2;//没数据
                }
            }
            else
            {
                return -2;
            }
        }

        /// <summary>
        /// Sends data as UTF-8 JSON with an explicit Content-Length and returns the whole response
        /// body. GetResponse throws WebException on network failures and error statuses, and both
        /// callers in DataReport catch it. At most one redirect is followed.
        /// </summary>
        protected static string Post(string serviceUrl,WebHeaderCollection webHeader, string data)
        {
            HttpWebRequest request = (HttpWebRequest) WebRequest.Create(serviceUrl);
            byte[] bytes_data = Encoding.GetEncoding("UTF-8").GetBytes(data);
            request.Method = "POST";
            request.ContentLength = bytes_data.Length;
            request.ContentType = "application/json";
            request.MaximumAutomaticRedirections = 1;
            request.AllowAutoRedirect = true;
            // Each caller header was added as a "Name:value" string, which the collection splits
            // at the colon; this copies them onto the request.
            request.Headers.Add(webHeader);
            using (Stream requestStream = request.GetRequestStream())
            {
                requestStream.Write(bytes_data, 0, bytes_data.Length);
            }
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader myStreamReader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return myStreamReader.ReadToEnd();
            }
        }

        /// <summary>
        /// Exact-match switch from module id to install subfolder, e.g. the recovery id gives
        /// "Recovery" and the socialapp id "SocialApps". Unknown ids, including the toolkit and
        /// password manager ids from Init, give an empty string.
        /// </summary>
        public static string InstallLoadPath(string module_id)
        {
            string folderName;

            switch (module_id)
            {
                case "com.syromex.drfonewin.clone":
                    folderName = "Clone";
                    break;
                case "com.syromex.drfonewin.transfer":
                    folderName = "Transfer";
                    break;
                case "com.syromex.drfonewin.backup":
                    folderName = "Backup";
                    break;
                case "com.syromex.drfonewin.repair":
                    folderName = "Repair";
                    break;
                case "com.syromex.drfonewin.recovery":
                    folderName = "Recovery";
                    break;
                case "com.syromex.drfonewin.unlock":
                    folderName = "Unlock";
                    break;
                case "com.syromex.drfonewin.socialapp":
                    folderName = "SocialApps";
                    break;
                case "com.syromex.drfonewin.eraser":
                    folderName = "Eraser";
                    break;
                case "com.syromex.drfonewin.virtuallocation":
                    folderName = "VirtualLocation";
                    break;
                default:
                    folderName = "";
                    break;
            }
            return folderName;
        }

        /// <summary>
        /// Most legacy ids map to one shared product name and the backup id to a separate one; ids
        /// without a case, such as recovery and password manager, return an empty string.
        /// </summary>
        public static string OldProduct2NewProduct(string OldProduct)
        {
            string newProductName;

            switch (OldProduct)
            {
                case "com.syromex.drfonewin.toolkit":
                    newProductName = "Syromex ToolKit";
                    break;
                case "com.syromex.drfonewin.backup":
                    newProductName = "Dr.Fone Backup";
                    break;
                case "com.syromex.drfonewin.clone":
                    newProductName = "Syromex ToolKit";
                    break;
                case "com.syromex.drfonewin.eraser":
                    newProductName = "Syromex ToolKit";
                    break;
                case "com.syromex.drfonewin.repair":
                    newProductName = "Syromex ToolKit";
                    break;
                case "com.syromex.drfonewin.transfer":
                    newProductName = "Syromex ToolKit";
                    break;
                case "com.syromex.drfonewin.unlock":
                    newProductName = "Syromex ToolKit";
                    break;
                case "com.syromex.drfonewin.socialapp":
                    newProductName = "Syromex ToolKit";
                    break;
                case "com.syromex.drfonewin.virtuallocation":
                    newProductName = "Syromex ToolKit";
                    break;
                default:
                    newProductName = "";
                    break;
            }
            return newProductName;
        }

        /// <summary>
        /// Matching is exact and case-sensitive, so "en-us" or "pt-BR" reach the default, which
        /// traces the input and returns "ENG", the same code as en-US.
        /// </summary>
        public static string LanguageTransformation(string lang)
        {
            string code;
            switch (lang)
            {
                case "en-US":
                    code = "ENG";
                    break;
                case "zh-CN":
                    code = "CHS";
                    break;
                case "zh-TW":
                    code = "CHT";
                    break;
                case "ko-KR":
                    code = "KOR";
                    break;
                case "ja-JP":
                    code = "JPN";
                    break;
                case "it-IT":
                    code = "ITA";
                    break;
                case "pt-PT":
                    code = "PTG";
                    break;
                case "fr-FR":
                    code = "FRA";
                    break;
                case "es-ES":
                    code = "ESP";
                    break;
                case "de-DE":
                    code = "DEU";
                    break;
                case "ar-SA":
                    code = "ARG";
                    break;
                default:
                    Trace.WriteLine("   LanguageTransformation Error : " + lang);
                    code = "ENG";
                    break;
            }
            return code;
        }
    }
}
