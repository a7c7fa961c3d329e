using System.IO;
using Default;
using GameLoader;
using GameLoader.IO;
using UnityEngine;

namespace Init.Update
{
    // The launcher's start: sets up the download helper, the language list and the dialogs, then runs the update.
    public class Driver : MonoBehaviour
    {
        public static Driver Instance;
        public static string[] langList;
        public static string langUrl;
        public static string systemLanguageContentMD5;
        // CDN host names; they point at this machine, where stubs/Cdn stands in for the CDN and its backup.
        public static string cdnName = "localhost:18081/";
        public static string cdnRandomName = "localhost:18081/";
        public static string cdnBakName = "localhost:18082/";
        public static bool openCDNBak = true;
        // The key LogUploader packs into the upload hash; the log server holds the same.
        public byte[] downloadKey = { 17, 5, 203, 66 };
        public DefaultConfirmBox confirmBox;
        public DefaultProgressBar progressBar;
        UpdateMgr updateMgr;

        void Awake()
        {
            Instance = this;
            HttpWrappr.instance = new HttpWrappr(this);
        }

        void Start()
        {
            langUrl = Application.persistentDataPath + "/RuntimeResource/Config/language.txt";
            string content = File.Exists(langUrl) ? File.ReadAllText(langUrl) : Resources.Load("language").ToString();
            UpdateMgr.SetLangList(content);
            systemLanguageContentMD5 = FileUtils.CreateMD5(content);
            confirmBox = new DefaultConfirmBox();
            progressBar = new DefaultProgressBar();
            updateMgr = new UpdateMgr(confirmBox, progressBar);
            updateMgr.Update(OnUpdateFinished);
        }

        void Update()
        {
            if (updateMgr != null)
            {
                updateMgr.Step();
            }
        }

        void OnUpdateFinished()
        {
            DriverLogger.Info("更新完成", true);
            updateMgr.Dispose();
            updateMgr = null;
        }
    }
}
