// Host example, doing Unity's part (not Unity): sets the Application values from the arguments, creates the
// Driver as a scene would, runs frames, and gives each line typed on the console to the open confirm box as a
// click on the button with that label.
// Arguments: <persistentDataPath folder> [platform, e.g. Android] [offline] [class.field=value ...]
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using Init.Update;
using UnityEngine;

namespace Player
{
    public static class Program
    {
        static Driver driver;

        public static Driver Start(params string[] args)
        {
            MonoBehaviour.ClearScene();
            Application.persistentDataPath = Path.GetFullPath(args[0]);
            Application.streamingAssetsPath = Path.Combine(Application.persistentDataPath, "StreamingAssets");
            Application.platform = RuntimePlatform.LinuxPlayer;
            Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
            AndroidJavaClass.statics.Clear();
            for (int i = 1; i < args.Length; i++)
            {
                int equals = args[i].IndexOf('=');
                if (equals > 0)
                {
                    AndroidJavaClass.statics[args[i].Substring(0, equals)] = args[i].Substring(equals + 1);
                }
                else if (args[i] == "offline")
                {
                    Application.internetReachability = NetworkReachability.NotReachable;
                }
                else
                {
                    Application.platform = Enum.Parse<RuntimePlatform>(args[i]);
                }
            }
            driver = new Driver();
            driver.SendMessage("Awake");
            driver.SendMessage("Start");
            return driver;
        }

        // One frame; false once the launcher has quit or nothing is left to run (no coroutine, no open dialog).
        public static bool Frame()
        {
            int running = MonoBehaviour.RunFrame();
            return !Application.isQuitRequested && (running > 0 || driver.confirmBox.isShow);
        }

        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: Player <dataFolder> [platform] [offline] [class.field=value ...]");
                return;
            }
            Start(args);
            ConcurrentQueue<string> typed = new ConcurrentQueue<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    typed.Enqueue(line.Trim());
                }
            }) { IsBackground = true }.Start();
            while (Frame())
            {
                string line;
                while (typed.TryDequeue(out line))
                {
                    driver.confirmBox.OnClick(line);
                }
                Thread.Sleep(10);
            }
        }
    }
}
