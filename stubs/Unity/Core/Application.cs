// Stand-in for Unity's UnityEngine.Application (and the RuntimePlatform, SystemLanguage and
// NetworkReachability enums it answers with).
using System;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform { WindowsEditor, OSXEditor, LinuxEditor, WindowsPlayer, OSXPlayer, LinuxPlayer, Android, IPhonePlayer }

    public enum SystemLanguage { English, German, French, Spanish, Italian, Unknown }

    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event Action quitting;

        public static bool isPlaying { get { return true; } }
        public static bool isEditor { get { return false; } }
        public static bool isMobilePlatform { get { return false; } }
        public static string version { get { return "1.0"; } }
        public static string productName { get { return "Game"; } }
        public static RuntimePlatform platform { get { return RuntimePlatform.LinuxPlayer; } }
        public static SystemLanguage systemLanguage { get { return SystemLanguage.English; } }
        public static NetworkReachability internetReachability { get { return NetworkReachability.ReachableViaLocalAreaNetwork; } }
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }
        public static string dataPath { get { return AppContext.BaseDirectory; } }
        public static string persistentDataPath { get { return Path.Combine(AppContext.BaseDirectory, "PersistentData"); } }
        public static string temporaryCachePath { get { return Path.Combine(Path.GetTempPath(), "GameCache"); } }

        // There is no browser or mail client behind the stand-in: the address goes to the log.
        public static void OpenURL(string url) { Console.WriteLine("OpenURL: " + url); }

        // The host program keeps running; the behaviours get OnApplicationQuit as Unity sends it.
        public static void Quit()
        {
            EngineHost.SendToAll("OnApplicationQuit");
            if (quitting != null) quitting();
        }

        // A handler that throws does not stop the others or the caller of Debug.Log; the
        // exception goes to the console only, so that logging cannot recurse.
        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            if (logMessageReceived == null) return;
            foreach (LogCallback handler in logMessageReceived.GetInvocationList())
            {
                try
                {
                    handler(condition, stackTrace, type);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("Exception in a log handler: " + e);
                }
            }
        }
    }
}
