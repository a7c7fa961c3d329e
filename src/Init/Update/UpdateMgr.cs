/*
 * Runs the startup update chain, one asynchronous step after another. It reads a system config
 * XML, which may point to a platform XML that picks the cfg URL. The cfg XML gives the common XML
 * URL; the common XML may trigger a language-list download and may redirect to a version-specific
 * common XML. Its GameLoader version is then compared with the local VersionInfo.xml, and a newer
 * GameLoader is downloaded and written before the stored callback runs. Each step continues from a
 * download callback, and a failure opens a confirm box whose retry button re-enters that same
 * step. State such as cfgUrl, commonUrl, versionDoc and beginTime is shared between steps, and
 * Step() must be polled to auto-retry the platform and cfg loads once the network returns.
 */
using System;
using GameLoader;
using GameLoader.IO;
using XMLParser;
using UnityEngine;
using System.IO;
using Default;

namespace Init.Update
{
    /// <summary>
    /// Construct once, call Update once, and keep calling Step while the chain runs; the instance
    /// holds the progress of the chain in its fields.
    /// </summary>
    class UpdateMgr
    {
        /// <summary>
        /// Platform XML URL read from the system config; static so that the platform retry path can
        /// download the same URL again.
        /// </summary>
        static public string GAME_CFG = string.Empty;
        /// <summary>
        /// Format template whose {0} is a file name, e.g. "cfg.xml" gives
        /// ".../RuntimeResource/Config/cfg.xml"; LoadCfg and LoadCommon check it for local override
        /// files.
        /// </summary>
        string pathPrefex = Application.persistentDataPath + "/RuntimeResource/Config/{0}";
        /// <summary>
        /// Reset at the start of every download, so each "cost" log measures from the most recent
        /// download start.
        /// </summary>
        int beginTime;
        /// <summary>
        /// Reset before the primary CDN request and again before the backup request, so backup
        /// costs are measured from the backup start only.
        /// </summary>
        int cdnBeginTime;
        /// <summary>
        /// Invoked exactly once, either when GameLoader needs no update or after the new one is
        /// written, and then set to null.
        /// </summary>
        System.Action callback;
        string cfgUrl;
        string commonUrl;
        string gameLoaderUrl;
        string gameLoaderMd5;
        /// <summary>
        /// True only when the common XML's IsCheckGameLoaderMd5 text is exactly "1".
        /// </summary>
        bool isCheckGameLoadermd5;
        string serverGameLoaderVersion;
        string serverProgressBarBgVersion;
        /// <summary>
        /// Serves both as the preferred place to read VersionInfo.xml and as where the updated copy
        /// is written.
        /// </summary>
        string versionInfoOutputPath;
        Default.DefaultConfirmBox confirmBox;
        Default.DefaultProgressBar progressBar;
        /// <summary>
        /// Local version document; LoadProgram, parseLocalVersionInfo and onLoaded all read it, so
        /// LoadLocalVersionInfo must run first.
        /// </summary>
        XMLNode versionDoc;
        XMLNode localGameLoaderVersionNode;
        XMLNode copyNode;
        /// <summary>
        /// True when a persisted system config file exists; in that case the platform URL path is
        /// skipped.
        /// </summary>
        public static bool IsUseLoadLocalSystemConfig = false;
        /// <summary>
        /// Ensures code 1002 is reported to APM at most once per instance.
        /// </summary>
        bool _hasSendCfgError = false;
        /// <summary>
        /// Set true only when the cfg download fails while the device is offline; Step watches it
        /// to retry automatically.
        /// </summary>
        bool _loadCfgFailed = false;
        bool _loadPlatformCfgFailed = false;

        /// <summary>
        /// Parsed common XML held from onCommonLoaded until LoadProgram, including across the
        /// optional language download; LoadProgram does nothing while it is null.
        /// </summary>
        XMLNode _commonXmlDoc = null;
        bool _hasSendCommonError = false;

        /// <summary>
        /// Set after the first backup-CDN failure of a platform download; from then on
        /// SendErrorCodeByType stops reporting platform failures.
        /// </summary>
        private bool platformFailed = false;

        private bool cfgFailed = false;

        private bool commonFailed = false;

        /// <summary>
        /// Tells the download helper which failure flags to update; None leaves every flag
        /// untouched and disables report suppression.
        /// </summary>
        private enum CfgFailedType
        {
            None,
            Platform,
            Cfg,
            Common
        }

        /// <summary>
        /// Resource kind passed through the download helpers to SendErrorCodeByType.
        /// </summary>
        private enum DownloadResType
        {
            None,
            Common,
            Cfg,
            GameLoader
        }

        /// <summary>
        /// Raw platform XML text from the last platform download.
        /// </summary>
        public string platformXml
        {
            get;
            private set;
        }

        public string cfgXml
        {
            get;
            private set;
        }

        /// <summary>
        /// Holds the common XML text; a version-specific common download overwrites it.
        /// </summary>
        public string commonXml
        {
            get;
            private set;
        }

        public byte[] gameLoaderBytes
        {
            get;
            private set;
        }

        /// <summary>
        /// Stores the UI objects used by every step and fixes the VersionInfo.xml path under
        /// persistentDataPath.
        /// </summary>
        public UpdateMgr(Default.DefaultConfirmBox confirmBox, Default.DefaultProgressBar progressBar)
        {
            this.confirmBox = confirmBox;
            this.progressBar = progressBar;
            this.versionInfoOutputPath = Application.persistentDataPath + "/RuntimeResource/Config/VersionInfo.xml";
        }

        /// <summary>
        /// Drops all references, so any download callback still pending afterwards would
        /// dereference a null confirmBox or progressBar.
        /// </summary>
        public void Dispose()
        {
            cfgUrl = null;
            commonUrl = null;
            gameLoaderUrl = null;
            gameLoaderMd5 = null;
            serverGameLoaderVersion = null;
            versionInfoOutputPath = null;
            localGameLoaderVersionNode = null;
            callback = null;
            versionDoc = null;
            confirmBox = null;
            progressBar = null;
        }

        /// <summary>
        /// The seed ORs the low 32 bits of the tick count with the high 32 bits, both cast to int;
        /// e.g. ticks 0x0000000100000002 give 2 | 1 = 3.
        /// </summary>
        public System.Random CreateRandom()
        {
            long tstamp = System.DateTime.Now.Ticks;
            return new System.Random((int)(tstamp & 0xffffffffL) | (int)(tstamp >> 32));
        }

        /// <summary>
        /// Builds a cache-busting URL. A URL containing Driver.cdnName has every occurrence
        /// replaced by cdnRandomName + two numbers 0–99 + the first 8 GUID characters + "/". Any
        /// other URL gets "?type=a&amp;ver=b&amp;sign=c" appended with fresh random values.
        /// </summary>
        public string GetRandomUrl(string url)
        {
            System.Random ram = CreateRandom();
            string curCDNUrl = url.Trim();
            string result = null;

            // The test runs on the trimmed URL, so surrounding whitespace does not block the
            // match.
            if (curCDNUrl.Contains(Driver.cdnName))
            {
                string randomCDNUrl = Driver.cdnRandomName + ram.Next(100) + "" + ram.Next(100) + System.Guid.NewGuid().ToString().Substring(0, 8) + "/";
                result = curCDNUrl.Replace(Driver.cdnName, randomCDNUrl);
            }
            else
            {
                result = string.Format("{0}?type={1}&ver={2}&sign={3}", url.Trim(), ram.Next(100), ram.Next(100), System.Guid.NewGuid().ToString().Substring(0, 8));
            }

            return result;
        }

        //替换为备用域名
        public string GetBakUrl(string url)
        {
            // When cdnName is absent, the original URL is returned unchanged, including any
            // surrounding whitespace.
            string curCDNUrl = url.Trim();
            string BakUrl = url;

            if (curCDNUrl.Contains(Driver.cdnName))
                BakUrl = curCDNUrl.Replace(Driver.cdnName, Driver.cdnBakName);

            return BakUrl;
        }

        /// <summary>
        /// Entry point: stores the final callback, shows the first tip, and synchronously starts
        /// the chain with the local system config read.
        /// </summary>
        public void Update(System.Action callback)
        {
            this.callback = callback;
            progressBar.UpdateTip(Driver.langList[23]);
            LoadSystemConfig();
        }

        // -------载入local xml--------
        private void LoadSystemConfig()
        { 
            // The asset name depends on the platform: Android uses system_config_android, iPhone
            // uses system_config_ios, and all others use system_config. A file of that name under
            // persistentDataPath takes precedence over the bundled Resources asset.
            string assetsName = string.Empty;
            try
            {
                beginTime = Environment.TickCount;
                assetsName = "system_config";
                if (Application.platform == RuntimePlatform.Android)
                    assetsName = "system_config_android";
                if (Application.platform == RuntimePlatform.IPhonePlayer)
                    assetsName = "system_config_ios";
                DriverLogger.Info(string.Format("[UpdateMgr] 载入文件:{0} [Start]", assetsName), true);
                string content = null;
                string localUrl = Application.persistentDataPath + "/RuntimeResource/Config/" + assetsName + ".xml";
                if (File.Exists(localUrl))
                {
                    IsUseLoadLocalSystemConfig = true;
                    content = File.ReadAllText(localUrl);
                    DriverLogger.Info("外部目录加载：" + localUrl, true);
                }
                else
                {
                    IsUseLoadLocalSystemConfig = false;
                    // Resources.Load returns null when the asset is missing, so ToString throws
                    // and control goes to the catch block, which shows E0002.
                    UnityEngine.Object systemConfig = Resources.Load(assetsName);
                    content = systemConfig.ToString();
                    Resources.UnloadAsset(systemConfig);
                    DriverLogger.Info("SD卡目录加载" + assetsName + ".xml", true);
                }
                XMLNode xmlDoc = XMLLoader.Parse(content);
                XMLNode cfgNode = xmlDoc.GetNode("config>0>cfg>0");
                string useplatformflag = string.Empty;
                copyNode = cfgNode;
                XMLNode platformFlagNode = xmlDoc.GetNode("config>0>useplatformflag>0");
                useplatformflag = platformFlagNode.GetValue("@is_use_platform_url");
                DriverLogger.Info("is_use_platform_url-----------" + useplatformflag, true);
                // The platform path is taken only when the flag text is "1" and no persisted
                // override was used; it returns early because LoadPlatformConfig continues the
                // chain.
                if (useplatformflag == "1" && IsUseLoadLocalSystemConfig == false)
                {
                    XMLNode node = xmlDoc.GetNode("config>0>platformcfg>0");
                    GAME_CFG = node.GetValue("@platform_url");
                    LoadPlatformCfg(GAME_CFG);
                    DriverLogger.Info("LoadPlatformCfg-----------" + GAME_CFG, true);
                    return;
                }
                if (string.IsNullOrEmpty(cfgUrl))
                    cfgUrl = cfgNode.GetValue("@url");
                DriverLogger.Info(string.Format("文件:{0}载入[OK],cost:{1}ms", assetsName, Environment.TickCount - beginTime), true);

                // Progress rises in fixed steps through the chain: 0.02 here, then 0.04 after cfg,
                // 0.06 after common, 0.07 before the GameLoader check and 0.09 after writing it.
                progressBar.UpdateProgress(0.02f);
                // When local cfg.xml and common.xml overrides exist, the following steps run
                // synchronously inside this try, so an exception in them is also reported here as
                // E0002.
                LoadCfg(cfgUrl);

                xmlDoc = null;
            }
            catch (System.Exception ex)
            {
                // Reports to APM, logs the stack, and offers only an exit button that quits the
                // application.
                SendLoadLocalFileError(assetsName, ex.StackTrace);
                DriverLogger.Error(string.Format("载入文件:{0} [Fail],reason:{1}", assetsName, ex.StackTrace), true);
                confirmBox.Show(Driver.langList[19] + "(E0002)", onExit, Driver.langList[7], null, false);
            }
        }

        /// <summary>
        /// APM fields are static, so the code and message are set first and then Run sends them as
        /// code 1001.
        /// </summary>
        private void SendLoadLocalFileError(string fileName, string stack)
        {
            APMManager.code = 1001;

            APMManager.code_msg = "载入文件:" + fileName + "失败，原因:" + stack;

            APMManager.Inst.Run();
        }

        /// <summary>
        /// Used as a confirm box callback, so it takes the button result but quits regardless of
        /// its value.
        /// </summary>
        void onExit(bool result)
        {
            Application.Quit();
        }

        public void LoadPlatformCfg(string url)
        {
            // Uses CfgFailedType.Platform so that a double CDN failure sets the platform offline
            // flag and suppresses further platform reports.
            DownloadCdnResources(url, onPlatformCfgLoaded, onPlatformCfgExit, CfgFailedType.Platform, DownloadResType.None);
        }

        /// <summary>
        /// Empty content can reach this handler when the download goes straight through HttpWrappr
        /// without the backup-domain path.
        /// </summary>
        private void onPlatformCfgLoaded(string url, string content, string errorMsg)
        {
            DriverLogger.Info(string.Format("下载文件:{0}[OK],cost:{1}ms", url, Environment.TickCount - beginTime), true);
            platformXml = content;
            if (string.IsNullOrEmpty(platformXml))
            {
                DriverLogger.Error(string.Format("下载文件:{0} 内容为空[Fail]", url), true);
                // The auto-retry flag is set only when the device is offline; otherwise the user
                // must press retry in the box.
                _loadPlatformCfgFailed = Application.internetReachability == NetworkReachability.NotReachable;
                confirmBox.Show(Driver.langList[19] + "(E0003)", onPlatformCfgExit, Driver.langList[6], Driver.langList[7], true);
            }
            else
            {
                _loadPlatformCfgFailed = false;
                LoadPlatformConfig();
            }
        }

        /// <summary>
        /// Reads three static strings through AndroidJavaClass, so this path runs on Android. It
        /// tries game_{fnGameId}_{platform}_{channel}, then game_{fnGameId}_{platform}, then
        /// game_{platform} under root. For example, ids "12", "abc" and channel "7" try
        /// game_12_abc_7, then game_12_abc, then game_abc, and the first match becomes cfgUrl.
        /// </summary>
        private void LoadPlatformConfig()
        {
            AndroidJavaClass configClass = new AndroidJavaClass("com.quavelix.utils.Config");
            string platfromName = configClass.GetStatic<string>("platformName");
            string fngameId = configClass.GetStatic<string>("fnGameId");
            string channeldId = configClass.GetStatic<string>("pfChannel");       //渠道id
            DriverLogger.Info("获取平台名称:" + platfromName, true);
            if (!string.IsNullOrEmpty(platformXml))
            {
                string nodeName = platfromName; //默认第三方平台id
                string pfNodeName = fngameId + "_" + platfromName;    //没有渠道id，首包平台标识
                string channelNodeName = string.Empty;            //渠道标识
                // Without a channel id, channelNodeName stays empty and the channel lookup is
                // skipped.
                if (!string.IsNullOrEmpty(channeldId) ) 
                {
                    channelNodeName = pfNodeName + "_" + channeldId;
                } 

                XMLNode doc = XMLLoader.Parse(platformXml);
                XMLNode node = null;
                if (!string.IsNullOrEmpty(channelNodeName))
                {
                    node = doc.GetNode("root>0>game_" + channelNodeName + ">0");
                    DriverLogger.Info("platform chNodeName=" + channelNodeName + ", platformnode=" + node, true);
                }

                if (node == null)
                {
                    node = doc.GetNode("root>0>game_" + pfNodeName + ">0");
                    DriverLogger.Info("platform pfNodeName=" + pfNodeName + ", platformnode=" + node, true);
                }

                if (node == null)
                {
                    node = doc.GetNode("root>0>game_" + nodeName + ">0");
                    DriverLogger.Info("platform nodeName=" + nodeName + ", platformnode=" + node, true);
                }

                if (node != null)
                {
                    // The text of the first matching element becomes the cfg URL.
                    cfgUrl = node["_text"] as string;
                }
                DriverLogger.Info("动态获取平台环境:" + platfromName + "-----------------" + cfgUrl, true);
                doc = null;

            }
            DriverLogger.Info("platformName:" + platfromName + "-----------------" + cfgUrl, true);

            // Falls back to the system config's cfg @url when the platform XML gave no URL.
            if (string.IsNullOrEmpty(cfgUrl))
                cfgUrl = copyNode.GetValue("@url");
            LoadCfg(cfgUrl);
            // The fallback node is released once it has been used.
            copyNode = null;
        }

        /// <summary>
        /// Retry downloads the platform XML again from GAME_CFG; close quits.
        /// </summary>
        private void onPlatformCfgExit(bool result)
        {
            if (result)
            {
                LoadPlatformCfg(GAME_CFG);
            }
            else
            {
                onExit(result);
            }
        }

        // -------载入配置文件--------
        void LoadCfg(string url)
        {
            // A cfg.xml in the persisted config folder is used instead of downloading, and it is
            // passed on with an empty error message.
            string localCfgPath = string.Format(pathPrefex, "cfg.xml");
            if (File.Exists(localCfgPath))
            {
                DriverLogger.Info(string.Format("本地载入文件:{0} [Start]", localCfgPath), true);
                string content = File.ReadAllText(localCfgPath);
                onCfgLoaded(localCfgPath, content, string.Empty);
            }
            else
            {
                DownloadCdnResources(url, onCfgLoaded, onCfgExit, CfgFailedType.Cfg, DownloadResType.Cfg);
            }
        }

        /// <summary>
        /// The text of root&gt;0&gt;parent&gt;0 in cfg is the common XML URL. Empty content reports
        /// to APM, sets the offline flag and offers retry or exit.
        /// </summary>
        private void onCfgLoaded(string url, string content, string errorMsg)
        {
            DriverLogger.Info(string.Format("下载文件:{0}[OK],cost:{1}ms", url, Environment.TickCount - beginTime), true);
            cfgXml = content;
            if (!string.IsNullOrEmpty(cfgXml))
            {
                _loadCfgFailed = false;
                progressBar.UpdateProgress(0.04f);
                XMLNode cfgDoc = XMLLoader.Parse(cfgXml);
                XMLNode commonNode = cfgDoc.GetNode("root>0>parent>0");
                XMLNode tipNode = cfgDoc.GetNode("root>0>floatNotice>0");

                commonUrl = commonNode["_text"] as string;

                LoadCommon(commonUrl);
                cfgDoc = null;
            }
            else
            {
                // Reported to APM only on the first empty cfg result.
                SendLoadCfgError(url, errorMsg);
                DriverLogger.Error(string.Format("下载文件:{0} 内容为空[Fail]", url), true);
                _loadCfgFailed = Application.internetReachability == NetworkReachability.NotReachable;
                confirmBox.Show(Driver.langList[19] + "(E0003)", onCfgExit, Driver.langList[6], Driver.langList[7], true);
            }
        }

        /// <summary>
        /// Sends code 1002 once; later calls are ignored because of _hasSendCfgError.
        /// </summary>
        private void SendLoadCfgError(string url, string errorCode)
        {
            if (!_hasSendCfgError)
            {
                _hasSendCfgError = true;
                APMManager.code = 1002;
                APMManager.code_msg = "下载文件" + url + "报错，错误信息:" + errorCode;
                APMManager.Inst.Run();
            }
        }

        /// <summary>
        /// Intended to be polled. When a cfg or platform load failed while offline and the network
        /// is reachable again, it closes the open box and retries as if the user had pressed retry.
        /// </summary>
        public void Step()
        {
            if (_loadCfgFailed)
            {
                if (Application.internetReachability != NetworkReachability.NotReachable)
                {
                    confirmBox.Close();
                    _loadCfgFailed = false;
                    onCfgExit(true);
                }
            }

            if (_loadPlatformCfgFailed)
            {
                if (Application.internetReachability != NetworkReachability.NotReachable)
                {
                    confirmBox.Close();
                    _loadPlatformCfgFailed = false;
                    onPlatformCfgExit(true);
                }
            }
        }

        private void LoadLangUrl(string url)
        {
            // Passes no failure callback, so when both CDN domains fail, success is called with
            // empty content and OnLangUrlLoaded continues to LoadProgram without updating.
            DownloadCdnResources(url, OnLangUrlLoaded, null);
        }

        // 多语言列表：每行 "key:text"
        public static void SetLangList(string content)
        {
            // Each line keeps the text after its first ':', and two-character "\n" sequences
            // become real newlines; e.g. "5:Retry\nnow" becomes "Retry", a newline, then "now".
            // Entries are indexed by line position, not by the key before the colon, so
            // Driver.langList[19] is the 20th line. A line without ':' is kept whole because
            // IndexOf returns -1. A trailing newline adds an empty entry, and '\r' from CRLF input
            // stays in the text.
            string[] langList = content.Split('\n');
            Driver.langList = new string[langList.Length];
            for (int i = 0; i < langList.Length; i++)
            {
                int startIndex = langList[i].IndexOf(":");
                Driver.langList[i] = langList[i].Substring(startIndex + 1, langList[i].Length - startIndex - 1).Replace("\\n", "\n");
            }
        }

        private void OnLangUrlLoaded(string url, string content, string errorMsg)
        {
            // Only non-empty content replaces the in-memory list and the stored language file;
            // either way the chain moves on to LoadProgram.
            if (!string.IsNullOrEmpty(content))
            {
                SetLangList(content);
                if (File.Exists(Driver.langUrl))
                {
                    File.Delete(Driver.langUrl);
                }
                GameLoader.IO.FileUtils.WriterFile(Driver.langUrl, content);
            }
            LoadProgram();
        }

        /// <summary>
        /// Retry reloads from the stored cfgUrl, which checks for a local cfg.xml override first;
        /// close quits.
        /// </summary>
        private void onCfgExit(bool result)
        {
            if (result)
            {
                LoadCfg(cfgUrl);
            }
            else
            {
                onExit(result);
            }

        }

        private void LoadCommon(string url)
        {
            string content = null;
            // A common.xml in the persisted config folder takes precedence over the download, just
            // as cfg.xml does in LoadCfg.
            string localCommonPath = string.Format(pathPrefex, "common.xml");
            if (File.Exists(localCommonPath))
            {
                DriverLogger.Info(string.Format("本地载入文件:{0}[Start]", localCommonPath), true);
                content = File.ReadAllText(localCommonPath);
                onCommonLoaded(localCommonPath, content, string.Empty);
            }
            else
            {
                DownloadCdnResources(url, onCommonLoaded, onCommonExit, CfgFailedType.Common, DownloadResType.Common);
            }
        }

        private void onCommonLoaded(string url, string content, string errorMsg)
        {
            DriverLogger.Info(string.Format("下载文件:{0}[OK] cost:{1}ms", url, Environment.TickCount - beginTime), true);
            commonXml = content;
            if (!string.IsNullOrEmpty(commonXml))
            {
                progressBar.UpdateProgress(0.06f);
                // The parsed document is kept in a field because LoadProgram may run only after
                // the asynchronous language download.
                _commonXmlDoc = XMLLoader.Parse(commonXml);

                // Loaded before LoadProgram because LoadProgram reads versionDoc.
                LoadLocalVersionInfo();

                XMLNode mdNode = _commonXmlDoc.GetNode("root>0>langMD5>0");
                // Without a langMD5 node, or when its text equals Driver.systemLanguageContentMD5,
                // no language download happens.
                if (mdNode != null && !object.Equals(mdNode["_text"], Driver.systemLanguageContentMD5))
                {
                    DriverLogger.Info("本地多语言信息需要更新", true);
                    XMLNode mdUrlNode = _commonXmlDoc.GetNode("root>0>langUrl>0");
                    LoadLangUrl(mdUrlNode["_text"] as string);
                }
                else
                {
                    LoadProgram();
                }
            }
            else
            {
                SendLoadCommonError(url, errorMsg);
                DriverLogger.Error(string.Format("下载文件:{0} 内容为空[Fail]", url), true);
                // Unlike the cfg path, no offline flag is set here, so Step does not retry common
                // automatically.
                confirmBox.Show(Driver.langList[19] + "(E0004)", onCommonExit, Driver.langList[6], Driver.langList[7], true);
            }
        }

        /// <summary>
        /// Sends code 1003 once; later calls are ignored because of _hasSendCommonError.
        /// </summary>
        private void SendLoadCommonError(string url, string errorCode)
        {
            if (!_hasSendCommonError)
            {
                _hasSendCommonError = true;
                APMManager.code = 1003;

                APMManager.code_msg = url + ",错误日志:" + errorCode;

                APMManager.Inst.Run();
            }
        }

        /// <summary>
        /// Looks in common for an element named "V" plus the local ProgramVersion, e.g. "1.2.0"
        /// gives V1.2.0. If that element has text, the version-specific common is downloaded and
        /// parsed instead; otherwise the common already loaded is parsed. Clearing _commonXmlDoc
        /// makes any later call return early.
        /// </summary>
        private void LoadProgram()
        {
            if (_commonXmlDoc == null)
                return;
            XMLNode versonN = versionDoc.GetNode("config>0>ProgramVersion>0");
            XMLNode urlnodes = _commonXmlDoc.GetNode("root>0>V" + versonN["_text"] + ">0");
            if (urlnodes != null && !string.IsNullOrEmpty(urlnodes["_text"] as string))
            {
                DriverLogger.Info(string.Format("本地版本:V{0} 对应的commmon文件下载地址:{1}", versonN["_text"], urlnodes["_text"]), true);
                beginTime = Environment.TickCount;
                commonUrl = urlnodes["_text"] as string;
                // CfgFailedType.None means a double failure here sets no offline flag and
                // suppresses no APM reports.
                DownloadCdnResources(commonUrl, onVersionCommonLoaded, onVersionCommonExit, CfgFailedType.None, DownloadResType.Common);
                _commonXmlDoc = null;
            }
            else
            {
                DriverLogger.Info("没找到本地版本对应的common.xml下载地址", true);
                parserCommonFile(_commonXmlDoc);
                parseLocalVersionInfo();
                _commonXmlDoc = null;
            }
        }

        private void onVersionCommonLoaded(string url, string content, string errorMsg)
        {
            DriverLogger.Info(string.Format("下载文件:{0}[OK] cost:{1}ms", url, Environment.TickCount - beginTime), true);
            commonXml = content;
            if (!string.IsNullOrEmpty(commonXml))
            {
                progressBar.UpdateProgress(0.07f);
                XMLNode cfgDoc = XMLLoader.Parse(commonXml);
                parserCommonFile(cfgDoc);
                parseLocalVersionInfo();
                cfgDoc = null;
            }
            else
            {
                SendLoadCommonError(url, errorMsg);
                DriverLogger.Error(string.Format("下载文件:{0} 内容为空[Fail]", url), true);
                // Retry from this box calls onVersionCommonExit, which downloads the
                // version-specific URL again.
                confirmBox.Show(Driver.langList[19] + "(E00041)", onVersionCommonExit, Driver.langList[6], Driver.langList[7], true);
            }
        }

        private void onVersionCommonExit(bool result)
        {
            if (result)
            {
                // commonUrl now holds the version-specific URL, so the retry fetches that same
                // file.
                DownloadCdnResources(commonUrl, onVersionCommonLoaded, onVersionCommonExit, CfgFailedType.None, DownloadResType.Common);
            }
            else
            {
                onExit(result);
            }
        }

        /// <summary>
        /// GameLoaderUrl, GameLoaderMd5, GameLoaderVersion, ProgressBarBgVersion, ProgramVersion
        /// and ResourceVersion are dereferenced directly and must exist. IsCheckGameLoaderMd5,
        /// UploadLogUrl and NeedUploadLog are optional. A flag is true only when its text is
        /// exactly "1", and a missing UploadLogUrl leaves the uploader's previous URL in place.
        /// </summary>
        private void parserCommonFile(XMLNode xmlDoc)
        {
            XMLNode programVersion = xmlDoc.GetNode("root>0>ProgramVersion>0");
            XMLNode resourceVersion = xmlDoc.GetNode("root>0>ResourceVersion>0");
            XMLNode gameLoaderVersion = xmlDoc.GetNode("root>0>GameLoaderVersion>0");
            XMLNode progressBarBgVersion = xmlDoc.GetNode("root>0>ProgressBarBgVersion>0");
            XMLNode loaderUrl = xmlDoc.GetNode("root>0>GameLoaderUrl>0");
            XMLNode gameLoaderMd5Node = xmlDoc.GetNode("root>0>GameLoaderMd5>0");
            XMLNode isCheckGameLoaderMd5 = xmlDoc.GetNode("root>0>IsCheckGameLoaderMd5>0");
            XMLNode uploadLogUrlNode = xmlDoc.GetNode("root>0>UploadLogUrl>0");
            XMLNode needUploadLogNode = xmlDoc.GetNode("root>0>NeedUploadLog>0");

            gameLoaderUrl = loaderUrl["_text"] as string;
            gameLoaderMd5 = gameLoaderMd5Node["_text"] as string;
            serverGameLoaderVersion = gameLoaderVersion["_text"] as string;
            serverProgressBarBgVersion = progressBarBgVersion["_text"] as string;
            isCheckGameLoadermd5 = isCheckGameLoaderMd5 != null && (isCheckGameLoaderMd5["_text"] as string).Equals("1");

            if (uploadLogUrlNode != null)
            {
                LogUploader.GetInstance().UploadLogUrl = uploadLogUrlNode["_text"] as string;
            }
            LogUploader.GetInstance().NeedUploadLog = needUploadLogNode != null && (needUploadLogNode["_text"] as string).Equals("1");

            DriverLogger.Info(string.Format("[UpdateMgr] Server ProgramVersion:{0}", programVersion["_text"]), true);
            DriverLogger.Info(string.Format("[UpdateMgr] Server ResourceVersion:{0}", resourceVersion["_text"]), true);
            DriverLogger.Info(string.Format("[UpdateMgr] Server GameLoaderVersion:{0}", serverGameLoaderVersion), true);
            DriverLogger.Info(string.Format("[UpdateMgr] Server ProgressBarBgVersion:{0}", serverProgressBarBgVersion), true);
            DriverLogger.Info(string.Format("[UpdateMgr] Server isCheckGameLoadermd5:{0}", isCheckGameLoadermd5), true);
            DriverLogger.Info(string.Format("[UpdateMgr] Server gameLoaderUrl:{0}", gameLoaderUrl), true);
            DriverLogger.Info(string.Format("[UpdateMgr] Server gameLoaderMd5:{0}", gameLoaderMd5), true);
            DriverLogger.Info(string.Format("[UpdateMgr] Server uploadLogUrl:{0}", LogUploader.GetInstance().UploadLogUrl), true);
            DriverLogger.Info(string.Format("[UpdateMgr] Server needUploadLog:{0}", LogUploader.GetInstance().NeedUploadLog), true);

        }

        private void onCommonExit(bool result)
        {
            if (result)
            {
                // Retries through LoadCommon, so a local common.xml override is checked again
                // before downloading.
                LoadCommon(commonUrl);
            }
            else
            {
                onExit(result);
            }
        }

        /// <summary>
        /// A persisted VersionInfo.xml, which onLoaded writes after an update, takes precedence
        /// over the bundled VersionInfo asset.
        /// </summary>
        private void LoadLocalVersionInfo()
        {
            string content = null;
            if (File.Exists(versionInfoOutputPath))
            {
                DriverLogger.Info(string.Format("外部目录载入:{0}", versionInfoOutputPath), true);
                using (StreamReader sr = File.OpenText(versionInfoOutputPath))
                {
                    content = sr.ReadToEnd();
                }
            }
            else
            {
                DriverLogger.Info("SD卡载入:VersionInfo.xml", true);
                UnityEngine.Object assetsVersion = Resources.Load("VersionInfo"); //发出去的整包版本号
                content = assetsVersion.ToString();
                Resources.UnloadAsset(assetsVersion);
            }
            versionDoc = XMLLoader.Parse(content);
        }

        /// <summary>
        /// Both version strings are split on '.', and GameLoader is downloaded only when the server
        /// version is strictly greater.
        /// </summary>
        private void parseLocalVersionInfo()
        {
            //整包版本号
            XMLNode versonN = versionDoc.GetNode("config>0>ProgramVersion>0");
            XMLNode resourceversonN = versionDoc.GetNode("config>0>ResourceVersion>0");

            //终端版本号
            localGameLoaderVersionNode = versionDoc.GetNode("config>0>GameLoaderVersion>0");
            XMLNode progressbarbgVersionNode = versionDoc.GetNode("config>0>ProgressBarBgVersion>0");
            string localGameLoaderVersion = this.localGameLoaderVersionNode["_text"] as string;

            DriverLogger.Info(string.Format("[UpdateMgr] Local ProgramVersion:{0}", versonN["_text"]), true);
            DriverLogger.Info(string.Format("[UpdateMgr] Local ResourceVersion:{0}", resourceversonN["_text"]), true);
            DriverLogger.Info(string.Format("[UpdateMgr] Local GameLoaderVersion:{0}", localGameLoaderVersion), true);
            DriverLogger.Info(string.Format("[UpdateMgr] Local ProgressBarBgVersion:{0}", progressbarbgVersionNode["_text"]), true);

            string[] gameLoaderVersionArray = serverGameLoaderVersion.Split('.');
            string[] localVersionArray = localGameLoaderVersion.Split('.');

            //下载GameLoader.dll
            progressBar.UpdateProgress(0.07f);
            // E.g. server "1.3.0" against local "1.2.9" gives 1 and starts the download; equal
            // versions, or versions with different part counts, go straight to the callback.
            if (Compare(gameLoaderVersionArray, localVersionArray) > 0)
            {
                DownloadGameLoader();
            }
            else
            {
                DriverLogger.Info("GameLoader没有可更新", true);
                if (this.callback != null) this.callback();
                this.callback = null;
            }

        }

        /// <summary>
        /// Compares part by part from the left. Arrays that are null or differ in length give 0,
        /// e.g. "1.2" against "1.2.0". The first differing pair is parsed as int, e.g. "3" against
        /// "2" gives 1, and a non-numeric part makes int.Parse throw FormatException.
        /// </summary>
        static int Compare(string[] ver1, string[] ver2)
        {
            if (ver1 == null || ver2 == null || ver1.Length != ver2.Length) return 0;

            for (int i = 0, count = ver1.Length; i < count; i++)
            {
                if (ver1[i] == ver2[i]) continue;
                return int.Parse(ver1[i]) > int.Parse(ver2[i]) ? 1 : -1;
            }

            return 0;
        }

        private void DownloadGameLoader()
        {
            // Downloads binary data; onLoaded handles success and onGameLoaderExit handles the
            // retry or exit button.
            DownloadCdnResources2Bytes(gameLoaderUrl, onLoaded, onGameLoaderExit, DownloadResType.GameLoader);
        }

        /// <summary>
        /// The MD5 check hashes the third argument, srcData, while data is what gets written. A
        /// mismatch shows a retry box and writes nothing.
        /// </summary>
        private void onLoaded(string url, byte[] data, byte[] srcData)
        {
            if (data != null && data.Length > 0)
            {//如果GameLoader.dll不为空

                //校验MD5码
                if (isCheckGameLoadermd5)
                {
                    string curCheckMd5 = FileUtils.CreateMD5(srcData);
                    if (curCheckMd5 != gameLoaderMd5)
                    {
                        DriverLogger.Error(string.Format("GameLoader md5 check fail srcmd5:{0},curmd5:{1}", gameLoaderMd5, curCheckMd5), true);
                        confirmBox.Show(Driver.langList[22], onGameLoaderExit, Driver.langList[6], Driver.langList[7], true);//脚本下载不成功
                        return;
                    }
                }




                // The Windows player writes under streamingAssetsPath; every other platform writes
                // under persistentDataPath.
                string outputPath = Application.persistentDataPath + "/RuntimeResource/Resources/" + "bytes/gameloader.bytes";

                if (Application.platform == RuntimePlatform.WindowsPlayer)  //如果在Windows平台运行，写入到该路径下
                    outputPath = Application.streamingAssetsPath + "/Resources/" + "bytes/gameloader.bytes";

                DriverLogger.Info(string.Format("下载文件:{0}[OK] cost:{1}ms", url, Environment.TickCount - beginTime), true);//逻辑代码下载完成
                beginTime = Environment.TickCount;

                // Any existing file is deleted before writing the new bytes.
                if (File.Exists(outputPath))    //当前完整资源包里的逻辑代码文件是否存在，若存在则删除
                {
                    File.Delete(outputPath);
                }
                FileUtils.WriterFile(outputPath, data); //写入新下载的逻辑代码

                DriverLogger.Info(string.Format("写入文件:{0}，总字节:{1}[OK],cost:{2}ms", outputPath, data.Length, Environment.TickCount - beginTime), true);

                if (localGameLoaderVersionNode == null)
                {//当前versionInfo.xml里的逻辑代码版本号，如果为空
                    localGameLoaderVersionNode = new XMLNode();
                    localGameLoaderVersionNode["_name"] = "GameLoaderVersion";
                    XMLNodeList parentNodes = versionDoc.GetNodeList("config");
                    parentNodes.Push(localGameLoaderVersionNode);
                }
                // Records the server version locally, so the next startup's Compare returns 0 and
                // skips the download.
                localGameLoaderVersionNode["_text"] = serverGameLoaderVersion;     //更新当前线上的逻辑代码版本号

                //备份本地versionInfo.xml文件
                if (File.Exists(versionInfoOutputPath))
                {
                    // The updated version document replaces the persisted VersionInfo.xml, which
                    // LoadLocalVersionInfo reads on later starts.
                    File.Delete(versionInfoOutputPath);
                }
                FileUtils.WriterFile(versionInfoOutputPath, versionDoc.GetXml());   //再把更新完成之后的文件信息写入原来的文件中

                DriverLogger.Info(string.Format("GameLoader 版本:{0}已写入本地文件:{1}", serverGameLoaderVersion, versionDoc.GetXml()), true);
                progressBar.UpdateProgress(0.09f);
                progressBar.UpdateTip("Download And Update GameLoader OK"); //下载和更新逻辑代码完毕
                // Finishes the chain; the callback is cleared so that it cannot run twice.
                if (this.callback != null) this.callback();
                this.callback = null;
            }
            else
            {
                DriverLogger.Error(string.Format("下载文件:{0} 内容为空[Fail]", url), true);
                // An empty download offers retry through onGameLoaderExit, or exit.
                confirmBox.Show(Driver.langList[19] + "(E0005)", onGameLoaderExit, Driver.langList[6], Driver.langList[7], true);
            }
        }

        private void onGameLoaderExit(bool result)
        {
            if (result)
            {
                DownloadGameLoader();
            }
            else
            {
                onExit(result);
            }
        }

        /// <summary>
        /// With Driver.openCDNBak set, the randomized primary URL is tried first. On empty content
        /// it reports 9996, then tries GetBakUrl of that URL. If the backup is also empty, it
        /// reports 9994, updates the flags for cfgType, and then shows a C0001 retry box when
        /// defeated is given, or else calls success with the empty content. With openCDNBak off,
        /// the request and its result go directly to HttpWrappr.
        /// </summary>
        private void DownloadCdnResources(string url, System.Action<string, string, string> success, System.Action<bool> defeated,
        CfgFailedType cfgType = CfgFailedType.None, DownloadResType resType = DownloadResType.None)
        {
            beginTime = Environment.TickCount;
            string curCDNUrl = GetRandomUrl(url);
            DriverLogger.Info(string.Format("[UpdateMgr.DownloadCdnResources()]: 准备下载CDN文件:{0} [Start]", curCDNUrl), true);
            if (Driver.openCDNBak)
            {
                cdnBeginTime = Environment.TickCount;
                HttpWrappr.instance.LoadConfigContent(curCDNUrl, (url1, content1, errorMsg1) =>
                {
                    if (string.IsNullOrEmpty(content1))
                    {
                        cdnBeginTime = Environment.TickCount;
                        string bakUrl = GetBakUrl(url1);
                        DriverLogger.Error(string.Format("[UpdateMgr.DownloadCdnResources()] : 主域名下载文件:{0} 内容为空[Fail],cost:{1}, 启动备用cdn域名下载,url={2}", url1, Environment.TickCount - cdnBeginTime, bakUrl), true);
                        // This report happens before the type's failure flag is set, so the first
                        // double failure of a type is still reported in full.
                        SendErrorCodeByType(resType, false, url1, errorMsg1, cfgType);
                        HttpWrappr.instance.LoadConfigContent(bakUrl, (url2, content2, errorMsg2) =>
                        {
                            if (string.IsNullOrEmpty(content2))
                            {
                                DriverLogger.Error(string.Format("[UpdateMgr.DownloadCdnResources()] : 备用域名下载文件:{0} 内容为空[Fail],cost:{1} ", url2, (Environment.TickCount - cdnBeginTime)), true);

                                SendErrorCodeByType(resType, true, url2, errorMsg2, cfgType);

                                switch (cfgType)
                                {
                                    case CfgFailedType.Platform:
                                        // Only an offline failure sets the auto-retry flag that
                                        // Step watches.
                                        _loadPlatformCfgFailed = Application.internetReachability == NetworkReachability.NotReachable;
                                        if (!platformFailed)
                                            platformFailed = true;
                                        break;
                                    case CfgFailedType.Cfg:
                                        _loadCfgFailed = Application.internetReachability == NetworkReachability.NotReachable;
                                        if (!cfgFailed)
                                            cfgFailed = true;
                                        break;
                                    case CfgFailedType.Common:
                                        if (!commonFailed)
                                            commonFailed = true;
                                        break;
                                }

                                if (defeated != null)
                                {
                                    // The retry button calls the caller's own defeated handler,
                                    // which starts that step again.
                                    confirmBox.Show(Driver.langList[5] + "(C0001)", defeated, Driver.langList[6], Driver.langList[7], true);        //点击重试 关闭
                                }
                                else if (success != null)
                                {
                                    success(url2, content2, errorMsg2);
                                }
                            }
                            else
                            {
                                DriverLogger.Info(string.Format("[UpdateMgr.DownloadCdnResources()] : 备用域名下载CDN文件:{0}[OK],cost:{1}ms", url2, Environment.TickCount - cdnBeginTime), true);
                                if (success != null)
                                {
                                    success(url2, content2, errorMsg2);
                                }
                            }
                        });
                    }
                    else
                    {
                        DriverLogger.Info(string.Format("[UpdateMgr.DownloadCdnResources()] : 下载主域名CDN文件:{0}[OK],cost:{1}ms", url1, Environment.TickCount - cdnBeginTime), true);
                        if (success != null)
                        {
                            success(url1, content1, errorMsg1);
                        }
                    }
                });
            }
            else
            {
                HttpWrappr.instance.LoadConfigContent(curCDNUrl, success);
            }
        }

        /// <summary>
        /// Same primary-then-backup flow as DownloadCdnResources, but failure is judged by a
        /// non-empty error message rather than empty content. It updates no cfg failure flags, and
        /// on a double failure it never calls success.
        /// </summary>
        private void DownloadCdnResources2Bytes(string url, System.Action<string, byte[], byte[]> success, System.Action<bool> defeated, DownloadResType resType = DownloadResType.None)
        {
            beginTime = Environment.TickCount;
            string curCDNUrl = GetRandomUrl(url);
            DriverLogger.Info(string.Format("[UpdateMgr.DownloadCdnResources2Bytes()]: 准备下载CDN文件:{0} [Start]", curCDNUrl), true);
            if (Driver.openCDNBak)
            {
                cdnBeginTime = Environment.TickCount;
                HttpWrappr.instance.LoadWwwDataWithError(curCDNUrl, (url1, content1, msg1, errorMsg1) =>
                {
                    if (!string.IsNullOrEmpty(errorMsg1))
                    {
                        cdnBeginTime = Environment.TickCount;
                        string bakUrl = GetBakUrl(url1);
                        DriverLogger.Error(string.Format("[UpdateMgr.DownloadCdnResources2Bytes()] : 主域名下载文件:{0} 内容为空[Fail],cost:{1}ms, 启动备用cdn域名下载,errorMsg1={2}", url1, (Environment.TickCount - cdnBeginTime), errorMsg1), true);
                        SendErrorCodeByType(resType, false, url1, errorMsg1);
                        HttpWrappr.instance.LoadWwwDataWithError(bakUrl, (url2, content2, msg2, errorMsg2) =>
                        {
                            if (!string.IsNullOrEmpty(errorMsg2))
                            {
                                DriverLogger.Error(string.Format("[UpdateMgr.DownloadCdnResources2Bytes()] : 备用域名下载文件:{0} 内容为空[Fail],cost:{1}ms,errorMsg2={2}", url2, (Environment.TickCount - cdnBeginTime), errorMsg2), true); //备用域名下载CDN文件空
                                SendErrorCodeByType(resType, true, url2, errorMsg2);
                                if (defeated != null)
                                {
                                    confirmBox.Show(Driver.langList[5] + "(C0002)", defeated, Driver.langList[6], Driver.langList[7], true);        //点击重试 关闭
                                }
                            }
                            else
                            {
                                DriverLogger.Info(string.Format("[UpdateMgr.DownloadCdnResources2Bytes()] : 备用域名下载CDN文件:{0}[OK],cost:{1}ms", url2, (Environment.TickCount - cdnBeginTime)), true);
                                // The third value the HttpWrappr callback delivers is passed on to
                                // success as the data onLoaded hashes for MD5.
                                if (success != null) success(url2, content2, msg2);
                            }
                        }, false);
                    }
                    else
                    {
                        DriverLogger.Info(string.Format("[UpdateMgr.DownloadCdnResources2Bytes()] : 下载主域名CDN文件:{0}[OK],cost:{1}ms", url1, (Environment.TickCount - cdnBeginTime)), true);
                        if (success != null) success(url1, content1, msg1);
                    }
                }, false);
            }
            else
            {
                // Without the backup domain, HttpWrappr calls success directly and no APM report
                // or retry box comes from here.
                HttpWrappr.instance.LoadWwwData(curCDNUrl, success, false);
            }
        }

        /// <summary>
        /// Sets the static APM fields and then sends them.
        /// </summary>
        private void SendErrorApm(int code, string url, string errorMsg)
        {
            APMManager.code = code;
            APMManager.code_msg = string.Format("文件下载错误: {0}, url: {1}", errorMsg, url);
            APMManager.Inst.Run();
        }

        /// <summary>
        /// Once a cfgType has had a double CDN failure, every later report of that type is skipped,
        /// for both primary and backup. Otherwise primary failures are sent as 9996 and backup
        /// failures as 9994.
        /// </summary>
        private void SendErrorCodeByType(DownloadResType resType, bool isBakCdn, string url, string errorMsg, CfgFailedType cfgType = CfgFailedType.None)
        {
            switch (cfgType)
            {
                case CfgFailedType.Cfg:
                    if (cfgFailed) return;
                    break;
                case CfgFailedType.Common:
                    if (commonFailed) return;
                    break;
                case CfgFailedType.Platform:
                    if (platformFailed) return;
                    break;
                default: break;
            }

            DriverLogger.Info(string.Format("[UpdateMgr.SendErrorCodeByType()] : [{0}] 下载CDN文件: {1} [Fail],上报APM code = {2}", (isBakCdn ? "备用域名" : "主域名"), url, (isBakCdn ? 9994 : 9996)), true);
            if (isBakCdn)
            {
                SendErrorApm(9994, url, errorMsg);
            }
            else
            {
                SendErrorApm(9996, url, errorMsg);
            }
        }
    }
}
