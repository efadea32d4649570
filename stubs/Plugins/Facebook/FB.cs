// Stand-in for the Facebook SDK's Facebook.Unity: initialises, but no one is ever logged in; every login, Graph call and invite answers cancelled or with an error.
using System;
using System.Collections.Generic;

namespace Facebook.Unity
{
    public delegate void InitDelegate();
    public delegate void HideUnityDelegate(bool isUnityShown);
    public delegate void FacebookDelegate<T>(T result) where T : IResult;

    public enum HttpMethod { GET, POST, DELETE }

    public static class AppEventName
    {
        public const string CompletedTutorial = "fb_mobile_tutorial_completion";
    }

    public static class FacebookSettings
    {
        public static string AppId => string.Empty;
    }

    public interface IResult
    {
        string Error { get; }
        IDictionary<string, object> ResultDictionary { get; }
        string RawResult { get; }
        bool Cancelled { get; }
    }

    public interface IGraphResult : IResult { }
    public interface IAppInviteResult : IResult { }
    public interface IAppLinkResult : IResult { string Url { get; } }
    public interface ILoginResult : IResult { AccessToken AccessToken { get; } }

    public class AccessToken
    {
        public string UserId { get; }
        public IEnumerable<string> Permissions { get; }
    }

    internal sealed class Result : IGraphResult, IAppInviteResult, IAppLinkResult, ILoginResult
    {
        public Result(string error, bool cancelled)
        {
            Error = error;
            Cancelled = cancelled;
            RawResult = error ?? string.Empty;
        }

        public string Error { get; }
        public IDictionary<string, object> ResultDictionary { get; } = new Dictionary<string, object>();
        public string RawResult { get; }
        public bool Cancelled { get; }
        public string Url => string.Empty;
        public AccessToken AccessToken => null;
    }

    public static class FB
    {
        public static bool IsInitialized { get; private set; }

        public static bool IsLoggedIn => false;

        public static void Init(InitDelegate onInitComplete, HideUnityDelegate onHideUnity = null)
        {
            IsInitialized = true;
            onInitComplete?.Invoke();
        }

        public static void ActivateApp() { }

        public static void LogOut() { }

        public static void LogInWithReadPermissions(IEnumerable<string> permissions = null, FacebookDelegate<ILoginResult> callback = null) =>
            callback?.Invoke(new Result(null, true));

        public static void API(string query, HttpMethod method, FacebookDelegate<IGraphResult> callback = null) =>
            callback?.Invoke(new Result("not logged in", false));

        public static void GetAppLink(FacebookDelegate<IAppLinkResult> callback) => callback?.Invoke(new Result(null, false));

        public static void LogAppEvent(string logEvent, float? valueToSum = null, Dictionary<string, object> parameters = null) { }

        public static void LogPurchase(float logPurchase, string currency = null, Dictionary<string, object> parameters = null) { }

        public static class Mobile
        {
            public static void AppInvite(Uri appLinkUrl, Uri previewImageUrl = null, FacebookDelegate<IAppInviteResult> callback = null) =>
                callback?.Invoke(new Result(null, true));
        }
    }
}
