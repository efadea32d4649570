/*
 * Sends the client's HTTP requests to the game server one at a time, with login and session-cookie
 * handling. Callers build a TitanWWW and yield on WaitForRequest, which waits out a social login
 * in progress, enqueues the request on the normal or analytics queue and polls its done flag.
 * Update starts the head of the normal queue, else the head of the analytics queue, whenever
 * nothing is in flight. StartNewRequest serializes the body, prefixes the server address and sends
 * through BestHTTP; OnRequestFinished resends, reauthenticates on 401 or 223, fills the answer,
 * dequeues the head and sets done. A separate static path sends blocking admin calls with its own
 * cookie.
 */
using System;
using System.Collections;
using System.Text;
using BestHTTP;
using BestHTTP.Cookies;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SocialPlatforms;

/// <summary>
/// Shared between the caller and CommunicationUtils: the caller fills request, then reads answer
/// once done turns true.
/// </summary>
public class TitanWWW
{
    public struct TitanWwwRequest
    {
        public string url;
        /// <summary>
        /// Tag checked by removeAllRequestsOfSameUrlFromServerQueue: when a request with a
        /// non-empty tag fails, every queued normal request carrying the same tag is dropped and
        /// marked done and failed.
        /// </summary>
        public string cancelSameTagRequests;
        public object postDataObject;
        public bool isAnalytics;
        /// <summary>
        /// When false, StartNewRequest prepends the server address and version prefix and then sets
        /// this to true, so restarting the same object after reauthentication does not add the
        /// prefix twice.
        /// </summary>
        public bool includesServerAddress;
        /// <summary>
        /// Counts resends after timeouts and 408 or 504 answers; a new request starts at 0.
        /// </summary>
        public int retryCount;
    }

    public struct TitanWwwAnswer
    {
        public string text;
        public string error;
        public bool isSuccess;
        public int errorCode;
        public int statusCode;        
    }
    public TitanWwwRequest request;
    public TitanWwwAnswer answer;
    /// <summary>
    /// Polled by WaitForRequest; set when the request finishes or is purged by the same-tag rule.
    /// </summary>
    public bool done;

    public TitanWWW(string url, object postDataObject = null, bool isAnalytics = false, bool includesServerAddress = false, string cancelSameTagRequestsFromQueue = "")
    {
        request.url = url;
        request.postDataObject = postDataObject;
        request.isAnalytics = isAnalytics;
        request.includesServerAddress = includesServerAddress;
        request.cancelSameTagRequests = cancelSameTagRequestsFromQueue;
    }
}

public class CommunicationUtils : MonoBehaviour
{
    #region Fields
    public const string PLAYER_PREFS_KEY_PLAYER_ID = "PLAYER_ID";
    public const string PLAYER_PREFS_KEY_VENDOR_ID = "VENDOR_ID";
    /// <summary>
    /// Admin session cookie shared by all instances; set only by AdminAuthenticate and sent by
    /// GetAdminHeaders.
    /// </summary>
    private static string adminCookie;
    /// <summary>
    /// Player session cookie from the last successful authentication; GetHeaders sends it once it
    /// is not empty.
    /// </summary>
    private string cookie;

    private enum SocialLoginStatus
    {
        NOT_STARTED,
        AUTHENTICATING,
        SUCCESSFUL,
        FAILED
    }

    /// <summary>
    /// Starts as NOT_STARTED; WaitForRequest holds new requests back only while this is
    /// AUTHENTICATING.
    /// </summary>
    private SocialLoginStatus socialLoginStatus;

    public static CommunicationUtils Instance { get; private set; }

    /// <summary>
    /// Used for every request body: dates are written in ISO-8601 form with offset, enums as their
    /// names.
    /// </summary>
    public static JsonConverter[] converters;

    // we lazy init this because sometimes mono complains (randomly) about not being able to use UTF8Encoding 
    private UTF8Encoding encoding;

    public string VendorId { get; private set; }

    /// <summary>
    /// Normal requests. The head stays in the queue while in flight and is removed by
    /// OnRequestFinished, so Update's Peek refers to the request in flight or the next one.
    /// </summary>
    private Queue<TitanWWW> requestQueue;
    /// <summary>
    /// Analytics requests, started only while the normal queue is empty.
    /// </summary>
    private Queue<TitanWWW> analyticsRequestQueue;

    /// <summary>
    /// The request in flight, or null when idle; Update starts a new request only while this is
    /// null.
    /// </summary>
    private TitanWWW currentTitanRequest;
    private float socialLoginStartTime;

	/// <summary>
	/// Seconds to wait after a finished request before setting done and freeing the slot; 0 or less
	/// does both at once.
	/// </summary>
	public float articialDelayBeforeServerRequests;
	#endregion

	#region Unity methods
    /// <summary>
    /// Sets the singleton, builds the JSON converters and both queues, and empties the BestHTTP
    /// cookie jar so the session starts without earlier cookies.
    /// </summary>
    private void Awake()
    {        
        Instance = this;
		
        converters = new JsonConverter[2];
        converters[0] = new IsoDateTimeConverter { DateTimeFormat = "yyyy'-'MM'-'dd'T'HH':'mm':'ssK" };
        converters[1] = new StringEnumConverter();
        Instance.VendorId = null;
        requestQueue = new Queue<TitanWWW>();
        analyticsRequestQueue = new Queue<TitanWWW>();
        HTTPManager.UseAlternateSSLDefaultValue = true;
        // clear existing cookies
        CookieJar.Clear();
    }    


    internal void Update()
    {
        // While the error window is open, every queued normal request is discarded.
        if (ErrorWindow.Opened && requestQueue.Count > 0)
        {
            requestQueue.Clear();
        }

        // At most one request is in flight, and normal requests go before analytics. Peek leaves
        // the head queued until OnRequestFinished removes it.
        if (currentTitanRequest == null)
        {
            if (requestQueue.Count > 0)
            {
                StartNewRequest(requestQueue.Peek());
            }
            else if (analyticsRequestQueue.Count > 0)
            {
                StartNewRequest(analyticsRequestQueue.Peek());
            }
        }
    }

    private void StartNewRequest(TitanWWW titanWww)
    {
        if (currentTitanRequest != null)
        {
            throw new TitanException(string.Format("Trying to start a request while another is still going on \n(pending:{0}, new:{1})", currentTitanRequest.request.url, titanWww.request.url));
        }
        currentTitanRequest = titanWww;

        HTTPMethods method = HTTPMethods.Get;
		
        byte[] postData = null;

        // A body object turns the call into a POST carrying UTF-8 JSON; without one the request is
        // a GET.
        if (titanWww.request.postDataObject != null)
        {
            string jsonString = JsonConvert.SerializeObject(titanWww.request.postDataObject, converters);
            Debug.Log("POST DATA : \n" + jsonString);
            if (encoding == null)
                encoding = new UTF8Encoding();

            postData = encoding.GetBytes(jsonString);

            method = HTTPMethods.Post;
        }

        if (!titanWww.request.includesServerAddress)
        {
            titanWww.request.url = Properties.instance.urls.serverAddress + Properties.instance.urls.VersionPrefix + titanWww.request.url;
            titanWww.request.includesServerAddress = true;
        }        

        var www = new HTTPRequest(new Uri(titanWww.request.url), method, OnRequestFinished);
        Dictionary<string, string> headers = GetHeaders();
        foreach (string headerkey in headers.Keys)
        {
            www.AddHeader(headerkey, headers[headerkey]);
        }

        if (method == HTTPMethods.Post)
        {
            www.RawData = postData;
        }

        // Analytics requests get 5 seconds to connect and 5 in total; others get 20 seconds to
        // connect and 60 in total.
        www.ConnectTimeout = titanWww.request.isAnalytics ? TimeSpan.FromSeconds(5) : TimeSpan.FromSeconds(20);
        www.Timeout = titanWww.request.isAnalytics ? TimeSpan.FromSeconds(5) : TimeSpan.FromSeconds(60);
        www.Send();
    }

    /// <summary>
    /// Rebuilds requestQueue without the requests tagged unformattedURL, keeping the order of the
    /// rest; each removed request is marked done and failed so its waiting caller returns.
    /// </summary>
    private void removeAllRequestsOfSameUrlFromServerQueue(string unformattedURL)
    {
        List<TitanWWW> targetedList = requestQueue.ToList();

        foreach (TitanWWW req in targetedList.ToList())
        {
            if (req.request.cancelSameTagRequests == unformattedURL)
            {
                req.done = true;
                req.answer.isSuccess = false;
                targetedList.Remove(req);
            }
        }

        Queue<TitanWWW> res = new Queue<TitanWWW>(targetedList);
        requestQueue = res;
    }

    /// <summary>
    /// Called by BestHTTP when a request ends. Timeouts and aborts are resent up to four times, an
    /// answer to the authenticate URL goes to ReadAuthenticateAnswer, and other answers are
    /// recorded, checked by status code, removed from the queue head and marked done, at once or
    /// after the artificial delay.
    /// </summary>
    private void OnRequestFinished(HTTPRequest request, HTTPResponse response)
    {       
        bool isAnalytics = currentTitanRequest.request.isAnalytics; 
        bool analyticsOk = false;
        switch (request.State)
        {
            case HTTPRequestStates.ConnectionTimedOut:
            case HTTPRequestStates.Aborted:
            case HTTPRequestStates.TimedOut:
                Debug.LogWarning("Request Finished with Error (" + request.State + ") " + request.Uri + ": " + (request.Exception != null ? request.Exception.Message + "\n" + request.Exception.StackTrace : "No Exception"));
                // Example: the first timeout makes this 1 and resends; the fifth makes it 5,
                // nothing is resent and a normal request opens the connection-lost window.
                int retryCountIn = currentTitanRequest.request.retryCount;

                retryCountIn++;
                if (retryCountIn <= 4)
                {
                    if (!isAnalytics || Enumerable.Count(requestQueue) == 0) //do not resend analytics requests before non analytics because of possible order problems. Important for login.
                    {
                        currentTitanRequest.request.retryCount = retryCountIn;
                        request.Send();
                        return;
                    }
                }               

                // An analytics request that was not resent because normal requests were waiting,
                // with at most 3 retries so far, sets analyticsOk, which keeps it at the head of
                // the analytics queue so Update starts it again later.
                if (retryCountIn <= 3 && isAnalytics)
                {
                        analyticsOk = true;
                }
                else if (retryCountIn == 5 && !isAnalytics)
                {
                    ErrorWindow.PopConnectionLost();
                }

                break;
        }

        if (response != null)
        {
            // Answers from the localization file and the alliance chat URL are left out of the
            // log.
            if (!request.Uri.ToString().Contains("/localization/Localization.xml") 
                && !request.Uri.ToString().Contains(Properties.instance.urls.client.alliance.loadAllianceChat))
            {
                Debug.Log(TitanTime.TitanUtcNow() + " ANSWER from " + request.Uri + " status " + response.StatusCode + " response:" + "\n" + response.DataAsText);
            }

            // Frees the slot and returns without dequeuing, so the request that triggered
            // authentication is still the queue head and Update sends it again, now with the new
            // cookie.
            if (request.Uri.ToString().Contains(Properties.instance.urls.client.authenticate))
            {
				currentTitanRequest = null;
                ReadAuthenticateAnswer(response);
                return;
            }

            currentTitanRequest.answer.text = response.DataAsText;
            currentTitanRequest.answer.isSuccess = response.IsSuccess;
            currentTitanRequest.answer.error = request.Exception != null ? request.Exception.ToString() : string.Empty;
            currentTitanRequest.answer.statusCode = response.StatusCode;

            // For a failed response the body is read as an error object whose code and message
            // replace errorCode and error; a body that does not parse leaves the values set above.
            if (!response.IsSuccess)
            {
                try
                {
                    ErrorResponse err = JsonConvert.DeserializeObject<ErrorResponse>(response.DataAsText);
                    currentTitanRequest.answer.errorCode = err.code;
                    currentTitanRequest.answer.error = err.message;
                }
                catch (Exception)
                {
                }
            }

            // Status handling applies only to normal requests; analytics answers are only
            // recorded.
            if (!isAnalytics)
            {
                switch (response.StatusCode)
                {
                    // 223 is handled like 401: the slot is freed and authentication starts,
                    // leaving this request at the queue head with done still false, so its caller
                    // keeps waiting for the resend.
                    case 223:
                    case 401: //not authenticated
						currentTitanRequest = null;
                        StartAuthenticate();
                        return;
                    case 503: // service unavailable
                        // Returns before the dequeue and done steps, so currentTitanRequest stays
                        // set.
                        ErrorWindow.PopMaintenance();
                        return;
                    case 504: // gateway timeout which in Titan means the version of the request does not exist
                    case 408: // connection timeout
                        // Shares the four-resend limit and the retryCount with timeouts; past
                        // that, 408 opens the connection-lost window and 504 is logged through
                        // Error.
                        var retryCount = currentTitanRequest.request.retryCount;

                        retryCount++;
                        if (retryCount <= 4)
                        {
                            currentTitanRequest.request.retryCount = retryCount;
                            request.Send();
                            return;
                        }

                        if (response.StatusCode == 408)
                        {
                            ErrorWindow.PopConnectionLost();
                        }
                        else
                        {
                            Error(request, response);
                        }

                        break;
                    case 200: // ok
                    case 304: // 304 means not modified, the cache was used
                        break;
                    default:
                        Error(request, response);
                        break;
                }
            }
        }
        else
        {
            // Without a response, a normal request goes to Error, which first checks whether the
            // device has any network.
            if (!isAnalytics)
            {
                Error(request, null);
            }
            Debug.Log("Warning a timeout or error occured with a httpRequest");
        }
        // Removes the finished request from the head of its own queue, unless an analytics request
        // was kept for a later retry.
        if (isAnalytics && !analyticsOk)
        {
            if (analyticsRequestQueue.Count > 0)
                analyticsRequestQueue.Dequeue();
        }
        else if (!isAnalytics && requestQueue.Count > 0)
        {
            requestQueue.Dequeue();
        }

        // A failed request with a non-empty tag also drops the queued requests sharing that tag.
        if (!currentTitanRequest.answer.isSuccess && currentTitanRequest.request.cancelSameTagRequests != string.Empty) 
            removeAllRequestsOfSameUrlFromServerQueue(currentTitanRequest.request.cancelSameTagRequests);

        if (articialDelayBeforeServerRequests > 0)
        {
            StartCoroutine(delayedDone());   
        }
        else
        {
            currentTitanRequest.done = true;
            currentTitanRequest = null;
        }
    }

    /// <summary>
    /// currentTitanRequest stays set during the wait, so Update starts nothing else until it ends.
    /// </summary>
    private IEnumerator delayedDone()
    {
        yield return new WaitForSeconds(articialDelayBeforeServerRequests);
        currentTitanRequest.done = true;
        currentTitanRequest = null;
    }

    public bool SocialLoginActive()
    {
        return socialLoginStatus == SocialLoginStatus.SUCCESSFUL;
    }

    /// <summary>
    /// Callers yield on this; it ends once done is true. If a social login is authenticating, it
    /// first waits, giving that login 5 seconds from StartAuthenticationWithVendorId before marking
    /// it FAILED.
    /// </summary>
    public IEnumerator WaitForRequest(TitanWWW titanWww, bool useLoadingAnimation = false)
    {
        while (socialLoginStatus == SocialLoginStatus.AUTHENTICATING)
        {
            // Example: a login started at Time.time 10 is given up once Time.time passes 15.
            if (socialLoginStartTime + 5 < Time.time)
            {
                socialLoginStatus = SocialLoginStatus.FAILED;
                Debug.LogWarning("Social Login timed out.");
                break;
            }

            yield return new WaitForSeconds(0.1f); // check status every 1/10th of a second
        }

        if (useLoadingAnimation)
        {
            CommonUi.Instance.ToggleServerRequestLoadingWheel(true, true);
        }
        if (titanWww.request.isAnalytics)
        {
            analyticsRequestQueue.Enqueue(titanWww);
        }
        else
        {
            requestQueue.Enqueue(titanWww);
        }

        while (!titanWww.done)
        {
            yield return new WaitForEndOfFrame();
        }
        if (useLoadingAnimation)
        {
            CommonUi.Instance.ToggleServerRequestLoadingWheel(false);
        }
    }

    /// <summary>
    /// Marks the social login as in progress and records the start time for the 5-second limit in
    /// WaitForRequest; SocialLoginCallback sets the outcome.
    /// </summary>
    public void StartAuthenticationWithVendorId()
    {
        socialLoginStatus = SocialLoginStatus.AUTHENTICATING;
        socialLoginStartTime = Time.time;
        GooglePlayManager.Instance.Login(false);
    }

    public void SocialLoginCallback(bool success)
    {
        if (success)
        {
            Debug.Log("Social Login Successful - user " + Social.localUser.userName + " (id " + Social.localUser.id + ")");
            VendorId = Social.localUser.id;
            VendorId += "@Google";
            socialLoginStatus = SocialLoginStatus.SUCCESSFUL;
        }
        else
        {
            Debug.Log("Social Login Failed");
            VendorId = null;
            socialLoginStatus = SocialLoginStatus.FAILED;
        }
    }

    #endregion

    /// <summary>
    /// Builds the authentication body and starts it directly with StartNewRequest, outside the
    /// queues, while the request that got 401 or 223 waits at the queue head. A non-empty Facebook
    /// id is sent without the stored player id; a stored vendor id that differs from the current
    /// one, both set, also sends no player id; otherwise the stored player id is sent.
    /// </summary>
    private void StartAuthenticate()
    {
        Debug.Log("authentication started");
        // PlayerPrefs returns the null default here when nothing is stored.
        string playerId = PlayerPrefs.GetString(PLAYER_PREFS_KEY_PLAYER_ID, null);
        string storedVendorId = PlayerPrefs.GetString(PLAYER_PREFS_KEY_VENDOR_ID, null);
        string facebook = FacebookManager.Instance.facebookUserID;
        AuthenticationRequest req;
        if (facebook != string.Empty)
        {
            req = new AuthenticationRequest(SystemInfo.deviceUniqueIdentifier, VendorId, null, facebook, null, Properties.instance.AppVersion);
        }
        else if (storedVendorId != VendorId && storedVendorId != null && VendorId != null)
        {
            req = new AuthenticationRequest(SystemInfo.deviceUniqueIdentifier, VendorId, null, null, null, Properties.instance.AppVersion);
        }
        else
        {
            req = new AuthenticationRequest(SystemInfo.deviceUniqueIdentifier, VendorId, playerId, null, null, Properties.instance.AppVersion);
        }

        // done for the dashboard
        if (PlayerDataManager.Instance.OverrideLoginUser)
        {
            req.playerId = PlayerDataManager.Instance.playerUUID;
            if (PlayerDataManager.Instance.ignoreFacebookId)
            {
                req.facebookId = null;
            }
        }
        if (PlayerDataManager.Instance.OverrideVendorId)
        {
            req.vendorId = PlayerDataManager.Instance.vendorId;
            if (PlayerDataManager.Instance.ignoreFacebookId)
            {
                req.facebookId = null;
            }
        }

        if (PlayerDataManager.Instance.ignoreKongregateId)
        {
            req.kongregateId = null;
        }
        // end load userflow

        string url = Properties.instance.urls.client.authenticate;
        // With isAnalytics false it gets the 20 and 60 second timeouts; StartNewRequest adds the
        // server prefix to this relative URL.
        var answer = new TitanWWW(url, req, false);       
        StartNewRequest(answer);
    }

    /// <summary>
    /// A body that does not parse throws. A server minimum version above the app version opens the
    /// update window, but processing goes on. A failed call, a null parse or a missing player id
    /// shows a message and throws. Otherwise the player id and vendor id are saved in PlayerPrefs
    /// and the first SET-COOKIE value becomes the session cookie.
    /// </summary>
    private void ReadAuthenticateAnswer(HTTPResponse authHttpResponse)
    {
        AuthResponse res;
        try
        {
            Debug.Log("Authentication response\n" + authHttpResponse.DataAsText);
            res = JsonConvert.DeserializeObject<AuthResponse>(authHttpResponse.DataAsText);
        }
        catch (Exception stException)
        {
            Debug.LogWarning("Error while parsing authentication response:\n" + stException.StackTrace);
            throw new TitanException("invalid server authentication response: " + authHttpResponse.DataAsText);
        }
        if (res != null && res.minRequiredVersion > Properties.instance.AppVersion)
        {
            ErrorWindow.PopUpdateRequired();
        }

        if (!authHttpResponse.IsSuccess || res == null || res.playerId == null)
        {
            string error = "???";
            if (!authHttpResponse.IsSuccess)
            {
                error = "call failed";
            }
            else if (res == null)
            {
                error = "deserialize failed";
            }
            else if (res.playerId == null)
            {
                error = "answer has null ID";
            }
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Authentification"));
            throw new TitanException("Authenfication failed : " + error + ", " + res + ", text: " + authHttpResponse.DataAsText, authHttpResponse.StatusCode);
        }

        PlayerDataManager.Instance.playerUUID = res.playerId;
        PlayerPrefs.SetString(PLAYER_PREFS_KEY_PLAYER_ID, res.playerId);
        PlayerPrefs.SetString(PLAYER_PREFS_KEY_VENDOR_ID, VendorId);
        PlayerPrefs.Save();
        cookie = authHttpResponse.GetHeaderValues("SET-COOKIE")[0];
    }

    [Serializable]
    private class AuthResponse
    {
        public string playerId;
        public float latestStableClientVersion;
        public float minRequiredVersion;
    }

    [Serializable]
    private class ErrorResponse
    {
        public string message;
        public int code;
        public int status;
    }

    private class AuthenticationRequest
    {
        public readonly string deviceId; //is Manditory

        public string vendorId;
        public string playerId;
        public string facebookId;
        public string kongregateId;
        public float clientVersion;
        public string utcOffset;
        

        public AuthenticationRequest(string deviceId, string vendorId, string playerId, string facebookId, string kongregateId, float clientVersion)
        {
            this.deviceId = deviceId;
            this.vendorId = vendorId;
            this.playerId = playerId;
            this.facebookId = facebookId;
            this.kongregateId = kongregateId;
            this.clientVersion = clientVersion;
            // The local offset from UTC, computed once when the request is built.
            this.utcOffset = TimeZone.CurrentTimeZone.GetUtcOffset(TitanTime.TitanNow()).ToString();
        }

        public override string ToString()
        {
            return String.Format("[AuthenticationRequest |  deviceID:{0}, vendorId:{1}, playerId:{2}, facebookId:{3}version:{4}, utcOffest:{5}]", deviceId, vendorId, playerId, facebookId, clientVersion, utcOffset);
        }
    }

    /// <summary>
    /// With no network it starts NetworkNotReachable on the scene controller, since this method is
    /// static, and logs nothing; otherwise it logs the exception, URL, status and body.
    /// </summary>
    private static void Error(HTTPRequest request, HTTPResponse response)
    {
        if (Application.internetReachability == NetworkReachability.NotReachable)
        {
            SceneController.Instance.StartCoroutine(NetworkNotReachable());
            return;
        }

        string error = string.Format("Error: {0}", request.Exception);
        error += "\nURL: " + request.Uri;
        error += "\nStatus Code: " + (response != null ? response.StatusCode.ToString() : "NO RESPONSE");
        error += "\nText : " + (response != null ? response.DataAsText : "NO RESPONSE");
        Debug.LogError(error);
    }

    /// <summary>
    /// Shows the loading wheel and checks reachability every 0.1 seconds for up to 3 seconds; if
    /// the network comes back it hides the wheel and stops, otherwise it hides the wheel and opens
    /// the connection-lost window.
    /// </summary>
    private static IEnumerator NetworkNotReachable()
    {
        DateTime time = TitanTime.TitanNow();
        var openLoadingWindowOnce = true;
        while (time.Add(TimeSpan.FromSeconds(3)) > TitanTime.TitanNow())
        {
            if (openLoadingWindowOnce)
            {                     
                CommonUi.Instance.ToggleServerRequestLoadingWheel(true, true);
                openLoadingWindowOnce = false;
            }
            if (Application.internetReachability != NetworkReachability.NotReachable)
            {
                CommonUi.Instance.ToggleServerRequestLoadingWheel(false);
                yield break;
            }
            yield return new WaitForSeconds(0.1f);
        }


        CommonUi.Instance.ToggleServerRequestLoadingWheel(false);
        Debug.Log("No Internet Reachability - Connection Lost");
        ErrorWindow.PopConnectionLost();
    }


    //==============================================================================
    //
    // ADMIN CALLS
    //
    //==============================================================================

    private static Dictionary<string, string> GetCommonHeaders()
    {
        return new Dictionary<string, string> {
            {"USER-AGENT","Titan Game Client"},
            {"x-titan-version", "" + Properties.instance.AppVersion}
        };
    }

    /// <summary>
    /// The common headers, plus the player cookie once authentication has stored one.
    /// </summary>
    private Dictionary<string, string> GetHeaders()
    {
        Dictionary<string, string> headers = GetCommonHeaders();
        if (string.IsNullOrEmpty(cookie))
            return headers;

        headers.Add("COOKIE", cookie);
        return headers;
    }

    /// <summary>
    /// Sends an admin call synchronously, blocking until the WWW finishes, then fills the answer;
    /// done is not set here. On 401 it authenticates and calls itself with tries plus one, so at
    /// most 6 sends happen before it logs and gives up.
    /// </summary>
    public static void WaitForAdminRequest(TitanWWW titanWww, int tries = 0)
    {
        if (tries > 5)
        {
            Debug.LogError("Too many tries");
            return;
        }
        string serverurl = Properties.instance.urls.serverAddress + Properties.instance.urls.VersionPrefix + titanWww.request.url;
        byte[] postData = null;
        if (titanWww.request.postDataObject != null)
        {
            string jsonString = JsonConvert.SerializeObject(titanWww.request.postDataObject, converters);
            Debug.Log("admin call " + serverurl + "\n" + jsonString);
            postData = new UTF8Encoding().GetBytes(jsonString);
        }
        WWW www = new WWW(serverurl, postData, GetAdminHeaders());
        while (!www.isDone)
        {
        }
        titanWww.answer.text = www.text;
        titanWww.answer.error = www.error;
        titanWww.answer.statusCode = GetCode(www);
        // Any status that starts with 2 counts as success, e.g. 200 or 204.
        titanWww.answer.isSuccess = titanWww.answer.statusCode.ToString().StartsWith("2");
        if (!titanWww.answer.isSuccess)
        {
            try
            {
                ErrorResponse err = JsonConvert.DeserializeObject<ErrorResponse>(www.text);
                titanWww.answer.errorCode = err.code;
                titanWww.answer.error = err.message;
            }
            catch (Exception)
            {
            }
        }
        Debug.Log("admin answer " + serverurl + " : " + titanWww.answer.text);
        switch (titanWww.answer.statusCode)
        {
            case 401:
                AdminAuthenticate();
                WaitForAdminRequest(titanWww, tries + 1);
                return;
            case 503:
                ErrorWindow.PopMaintenance();
                return;
            case 200:
            case 304:
                break;

            default:
                Debug.LogError("Error in admin call: " + serverurl + "\n" + www.error);
                break;
        }
        if (!String.IsNullOrEmpty(www.error))
        {
            Debug.LogError("Error in admin call: " + serverurl + "\n" + www.error);
        }
    }

    /// <summary>
    /// Reads the text resource "admincredentials", splits it on '-' and posts the first part as
    /// name and the second as pass. On a 2xx status the SET-COOKIE value becomes adminCookie;
    /// otherwise the old cookie is kept.
    /// </summary>
    private static void AdminAuthenticate()
    {
        string adminCredentials = Resources.Load<TextAsset>("admincredentials").text;
        string[] creds = adminCredentials.Split(new char[] { '-' });
        WWWForm form = new WWWForm();

        form.AddField("name", creds[0]);
        form.AddField("pass", creds[1]);

        WWW www = new WWW(Properties.instance.urls.serverAddress + Properties.instance.urls.VersionPrefix + Properties.instance.urls.admin.authenticate, form.data, GetAdminHeaders());

        while (!www.isDone)
        {
        }

        if (!GetCode(www).ToString().StartsWith("2"))
        {
            Debug.LogError("Admin authentication failed");
            return;
        }

        adminCookie = www.responseHeaders["SET-COOKIE"];
    }

    private static Dictionary<string, string> GetAdminHeaders()
    {
        Dictionary<string, string> headers = GetCommonHeaders();
        if (string.IsNullOrEmpty(adminCookie))
            return headers;

        headers.Add("COOKIE", adminCookie);
        return headers;
    }

    /// <summary>
    /// Reads the status line from the STATUS header, or from the "NULL" key when STATUS is absent.
    /// </summary>
    private static int GetCode(WWW www)
    {
        string statusKey;
        if (www.responseHeaders.ContainsKey("STATUS"))
            statusKey = www.responseHeaders["STATUS"];
        else
            statusKey = www.responseHeaders["NULL"];
        
        //statusKey is something line : HTTP/1.1 200 OK
        return Int32.Parse(statusKey.Split(new char[] { ' ' })[1]);
    }
}
