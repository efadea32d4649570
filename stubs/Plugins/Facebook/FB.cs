// Stand-in for the Facebook SDK's Facebook.Unity: initialises, but no one is ever logged in; every login, Graph call and invite answers cancelled or with an error.
// Only a test's call to FB.TestSignInAtNextLogin has the next login answered as that user granting the read permissions; until LogOut the user
// is logged in, the Graph's /me/friends answers the test's friends and an invite answers sent.
using System;
using System.Collections.Generic;
using System.Linq;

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
        internal AccessToken(string userId, IEnumerable<string> permissions)
        {
            UserId = userId;
            Permissions = permissions;
        }

        public string UserId { get; }
        public IEnumerable<string> Permissions { get; }
    }

    internal sealed class Result : IGraphResult, IAppInviteResult, IAppLinkResult, ILoginResult
    {
        public Result(string error, bool cancelled, AccessToken accessToken = null, Dictionary<string, object> resultDictionary = null)
        {
            Error = error;
            Cancelled = cancelled;
            RawResult = error ?? string.Empty;
            AccessToken = accessToken;
            ResultDictionary = resultDictionary ?? new Dictionary<string, object>();
        }

        public string Error { get; }
        public IDictionary<string, object> ResultDictionary { get; }
        public string RawResult { get; }
        public bool Cancelled { get; }
        public string Url => string.Empty;
        public AccessToken AccessToken { get; }
    }

    public static class FB
    {
        public static bool IsInitialized { get; private set; }

        static string nextLoginUser, user;
        static IDictionary<string, string> nextLoginFriends, friends;

        public static bool IsLoggedIn => user != null;

        // For tests only: the next login is answered as this user (friends: Facebook id to first name) granting
        // public_profile and user_friends, as a person signing in to Facebook would.
        public static void TestSignInAtNextLogin(string userId, IDictionary<string, string> userFriends)
        {
            nextLoginUser = userId;
            nextLoginFriends = userFriends;
        }

        public static void Init(InitDelegate onInitComplete, HideUnityDelegate onHideUnity = null)
        {
            IsInitialized = true;
            onInitComplete?.Invoke();
        }

        public static void ActivateApp() { }

        public static void LogOut()
        {
            user = null;
            friends = null;
        }

        public static void LogInWithReadPermissions(IEnumerable<string> permissions = null, FacebookDelegate<ILoginResult> callback = null)
        {
            if (nextLoginUser == null)
            {
                callback?.Invoke(new Result(null, true));
                return;
            }
            user = nextLoginUser;
            friends = nextLoginFriends;
            nextLoginUser = null;
            nextLoginFriends = null;
            callback?.Invoke(new Result(null, false, new AccessToken(user, permissions)));
        }

        // Signed in, /me/friends answers the friends in the Graph's form (id, first_name, picture.data.url, no picture
        // address); any other query answers an error.
        public static void API(string query, HttpMethod method, FacebookDelegate<IGraphResult> callback = null)
        {
            if (user == null || !query.StartsWith("/me/friends"))
            {
                callback?.Invoke(new Result(user == null ? "not logged in" : "unsupported query", false));
                return;
            }
            List<object> data = friends.Select(f => (object)new Dictionary<string, object> { ["id"] = f.Key, ["first_name"] = f.Value,
                ["picture"] = new Dictionary<string, object> { ["data"] = new Dictionary<string, object> { ["url"] = string.Empty } } }).ToList();
            callback?.Invoke(new Result(null, false, null, new Dictionary<string, object> { ["data"] = data }));
        }

        public static void GetAppLink(FacebookDelegate<IAppLinkResult> callback) => callback?.Invoke(new Result(null, false));

        public static void LogAppEvent(string logEvent, float? valueToSum = null, Dictionary<string, object> parameters = null) { }

        public static void LogPurchase(float logPurchase, string currency = null, Dictionary<string, object> parameters = null) { }

        public static class Mobile
        {
            public static void AppInvite(Uri appLinkUrl, Uri previewImageUrl = null, FacebookDelegate<IAppInviteResult> callback = null) =>
                callback?.Invoke(user == null ? new Result(null, true) : new Result(null, false, null, new Dictionary<string, object> { ["didComplete"] = true }));
        }
    }
}
