// Plain stand-in for the Unity engine (not Unity): only the members the launcher calls, each doing the plain
// real thing. The host (stubs/Player) sets the Application values and runs the frames with RunFrame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        public static implicit operator bool(Object o)
        {
            return !ReferenceEquals(o, null);
        }
    }

    public class TextAsset : Object
    {
        public TextAsset(byte[] bytes)
        {
            this.bytes = bytes;
        }

        public byte[] bytes { get; private set; }

        public string text
        {
            get { return Encoding.UTF8.GetString(bytes); }
        }

        public override string ToString()
        {
            return text;
        }
    }

    public class Texture2D : Object
    {
    }

    public class WaitForEndOfFrame
    {
    }

    public class AsyncOperation
    {
        readonly System.Threading.Tasks.Task task;

        internal AsyncOperation(System.Threading.Tasks.Task task)
        {
            this.task = task;
        }

        public bool isDone
        {
            get { return task == null || task.IsCompleted; }
        }
    }

    public class MonoBehaviour : Object
    {
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<IEnumerator> coroutines = new List<IEnumerator>();

        public MonoBehaviour()
        {
            behaviours.Add(this);
        }

        // Runs to the first yield at once; later frames resume it once what it yielded is done.
        public void StartCoroutine(IEnumerator routine)
        {
            if (Resume(routine))
            {
                coroutines.Add(routine);
            }
        }

        // Calls the behaviour's method of that name, as Unity calls Awake, Start and Update.
        public void SendMessage(string methodName)
        {
            MethodInfo method = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            try
            {
                if (method != null)
                {
                    method.Invoke(this, null);
                }
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException);
            }
        }

        static bool Resume(IEnumerator routine)
        {
            try
            {
                return routine.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogError(e);
                return false;
            }
        }

        static bool IsDone(object yielded)
        {
            WWW www = yielded as WWW;
            AsyncOperation operation = yielded as AsyncOperation;
            return www != null ? www.isDone : operation == null || operation.isDone;
        }

        // Stand-in only: one frame of the player loop, each behaviour's Update, then the coroutines whose
        // yielded value is done. Gives the number of coroutines still running.
        public static int RunFrame()
        {
            foreach (MonoBehaviour behaviour in behaviours.ToArray())
            {
                behaviour.SendMessage("Update");
            }
            foreach (IEnumerator routine in coroutines.ToArray())
            {
                if (IsDone(routine.Current) && !Resume(routine))
                {
                    coroutines.Remove(routine);
                }
            }
            return coroutines.Count;
        }

        // Stand-in only: a new scene, with no behaviour or coroutine left from an earlier start.
        public static void ClearScene()
        {
            behaviours.Clear();
            coroutines.Clear();
            Application.isQuitRequested = false;
        }
    }

    public enum RuntimePlatform
    {
        LinuxPlayer,
        WindowsPlayer,
        Android,
        IPhonePlayer
    }

    public enum NetworkReachability
    {
        NotReachable,
        ReachableViaLocalAreaNetwork
    }

    // The values are set by the host at start (read-only in Unity).
    public static class Application
    {
        public static string persistentDataPath;
        public static string streamingAssetsPath;
        public static RuntimePlatform platform;
        public static bool isEditor;
        public static NetworkReachability internetReachability;
        // Stand-in only: set by Quit; the host stops running frames.
        public static bool isQuitRequested;

        public static void Quit()
        {
            isQuitRequested = true;
        }
    }

    // Assets ship in the Resources folder beside the program (src/Resources, copied there by the build).
    public static class Resources
    {
        public static Object Load(string path)
        {
            string folder = Path.Combine(AppContext.BaseDirectory, "Resources");
            string file = Directory.Exists(folder) ? Directory.GetFiles(folder, path + ".*").FirstOrDefault() : null;
            return file == null ? null : new TextAsset(File.ReadAllBytes(file));
        }

        public static void UnloadAsset(Object asset)
        {
        }
    }

    public class AndroidJavaClass
    {
        // Stand-in only: the Java side's static fields by "class.field", given by the host at start.
        public static readonly Dictionary<string, string> statics = new Dictionary<string, string>();
        readonly string className;

        public AndroidJavaClass(string className)
        {
            this.className = className;
        }

        public T GetStatic<T>(string fieldName)
        {
            string value;
            return statics.TryGetValue(className + "." + fieldName, out value) ? (T)Convert.ChangeType(value, typeof(T)) : default(T);
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogError(object message)
        {
            Console.WriteLine("[Error] " + message);
        }
    }
}
