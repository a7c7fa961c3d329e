/*
 * Holds a failure code and message in static fields. Run logs them with the method name and sends
 * them as one bug report through LogUploader, and Inst creates the single instance on first use.
 */
using GameLoader;

namespace Init.Update
{
    // Reports the current failure code and message through the project's one report channel.
    class APMManager
    {
        public static int code;
        public static string code_msg;
        static APMManager inst;

        public static APMManager Inst
        {
            get
            {
                if (inst == null)
                {
                    inst = new APMManager();
                }
                return inst;
            }
        }

        public void Run()
        {
            DriverLogger.Info(string.Format("上报APM code:{0}, msg:{1}", code, code_msg), true);
            LogUploader.GetInstance().UploadBug(string.Format("code:{0},msg:{1}", code, code_msg));
        }
    }
}
