// Stand-in for Unity's Social API (UnityEngine.Social, UnityEngine.SocialPlatforms.ILocalUser): sign-in never succeeds.
using System;
using UnityEngine.SocialPlatforms;

namespace UnityEngine.SocialPlatforms
{
    public interface ILocalUser
    {
        void Authenticate(Action<bool> callback);
        bool authenticated { get; }
        string userName { get; }
        string id { get; }
    }
}

namespace UnityEngine
{
    public static class Social
    {
        public static ILocalUser localUser { get; } = new LocalUser();

        /// <summary>
        /// Shows nothing here, while Unity opens the platform's achievements screen.
        /// </summary>
        public static void ShowAchievementsUI() { }

        public static void ReportProgress(string achievementID, double progress, Action<bool> callback) { callback?.Invoke(false); }

        class LocalUser : ILocalUser
        {
            public void Authenticate(Action<bool> callback) { callback?.Invoke(false); }
            public bool authenticated { get { return false; } }
            public string userName { get { return ""; } }
            public string id { get { return ""; } }
        }
    }
}
