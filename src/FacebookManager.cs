/*
 * Wraps the Facebook SDK for the game: it initializes the SDK, logs in, registers the Facebook ID
 * with the game server, loads friends and their pictures, sends invitations and logs app events.
 * Login stores the user ID in PlayerPrefs. RegisterOnServer then either completes the caller's
 * callback or opens an override popup, parking the callback in registerCallback until
 * ForceCurrentPlayer or PlayerOverrideCancelled runs. Friends flow from a Graph query into a
 * dictionary keyed by Facebook ID, go to the server for game data, are merged and kept in
 * friendsCache. Later calls reuse the cache until a sync is requested or ClearCache or Logout
 * clears it.
 */
using System;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.UI;
using Newtonsoft.Json;
using System.Linq;
using Facebook.MiniJSON;
using Facebook.Unity;

public class FacebookManager : MonoBehaviour {

	public delegate void GetFriendsListCallBack(List<FacebookFriend> result);

    /// <summary>
    /// Set in Awake, so the most recently awoken component is the one other code reaches.
    /// </summary>
    public static FacebookManager Instance { get; private set; }

    /// <summary>
    /// Empty when no login has stored an ID; LoginToFB writes this key and Logout deletes it.
    /// </summary>
    public string facebookUserID {
        get{
            return PlayerPrefs.GetString(PLAYER_PREFS_KEY_FACEBOOK_ID, string.Empty);
        }
    }

    public string facebookAppId {
        get {
            return FacebookSettings.AppId;
        }
    }

    /// <summary>
    /// True only after a login whose granted permissions include user_friends; Awake resets it to
    /// false.
    /// </summary>
    public bool hasFriendsListAccess { get; private set; }

     public bool isLoggedIn
    {
        get
        {
            return FB.IsLoggedIn;
        }
    }

    /// <summary>
    /// A server friend record with this ID is kept even without matching Graph data, and it shows
    /// lunaPicture instead of a downloaded picture.
    /// </summary>
    public string LunaFacebookId = "00000000-0000-4000-a000-000000000001";

    /// <summary>
    /// Inserted into the fb.me link that InviteFriends passes to the app invite dialog.
    /// </summary>
    public string APPLINK_ID = "YOUR_APPLINK_ID";

    [SerializeField]
    private float friendsListLimit;

    [SerializeField]
    private Texture lunaPicture;

    public const string PLAYER_PREFS_KEY_FACEBOOK_ID = "PLAYER_PREFS_KEY_FACEBOOK_ID";

    /// <summary>
    /// Null means no list is loaded yet. The cache is keyed by Facebook ID and replaced as a whole
    /// after each successful server merge.
    /// </summary>
    private Dictionary<string, FacebookFriend> friendsCache;

    /// <summary>
    /// Holds the login callback while the override popup is open, so the user's later choice can
    /// finish the login.
    /// </summary>
    private System.Action registerCallback;

    private void Awake() {

        Instance = this;
        hasFriendsListAccess = false;
        // needs to be done only on first init -> is checked internally
        if (!FB.IsInitialized) {
            // FBInitCallback runs when init finishes, and OnHideUnity pauses game time while
            // Facebook hides Unity; an SDK that is already initialized only needs the app
            // activation.
            FB.Init(new InitDelegate(FBInitCallback), new HideUnityDelegate(OnHideUnity));
        }
        else {
            FB.ActivateApp();
        }
    }

    /// <summary>
    /// Serves the cached list unless syncWithServer is set or nothing is cached. On the network
    /// path the callback runs only after both the Graph request and the server merge succeed.
    /// </summary>
    public void GetFriendsListWithInstalledApp(GetFriendsListCallBack callback = null, bool syncWithServer = false) {

        if (friendsCache != null && !syncWithServer) {

            Debug.Log("get cached friends list");
            // ToList hands the caller a new list, but it holds the same FacebookFriend objects as
            // the cache.
            callback(friendsCache.Values.ToList());
        }
        else {

            string queryString = string.Format("/me/friends?fields=id,first_name,picture.width(128).height(128)&limit={0}", friendsListLimit);
            GetFriendsList(queryString, callback);
        }
    }

    private void GetFriendsList(string queryString, GetFriendsListCallBack callback = null) {

        List<object> dataList = new List<object>();
        FB.API(queryString, HttpMethod.GET, delegate(IGraphResult graphResult) {

            Debug.Log(graphResult.RawResult);
            // A Graph error ends here after the raw result has been logged; the cache stays as it
            // was and no callback runs.
            if (graphResult.Error != null) {

                return;
            }

            object dataObject;
            if (graphResult.ResultDictionary.TryGetValue("data", out dataObject)) {

                dataList = (List<object>)dataObject;

                Dictionary<string, FacebookFriend> tempFriendsDictionary = new Dictionary<string, FacebookFriend>(dataList.Count);

                for (int i = 0; i < dataList.Count; i++) {

                    // The casts assume each entry has id, first_name and picture.data.url, with
                    // MiniJSON objects as Dictionary<string, object>. A missing field or a
                    // repeated ID throws inside this delegate, and no list is produced.
                    Dictionary<string, object> dict = (Dictionary<string, object>)dataList[i];
                    Dictionary<string, object> picture = (Dictionary<string, object>)dict["picture"];
                    Dictionary<string, object> data = (Dictionary<string, object>)picture["data"];
                    string friendName = (string)dict["first_name"];
                    string facebookIdFromAPI = (string)dict["id"];
                    string friendPictureUrl = (string)data["url"];

                    FacebookFriend addingFriend = new FacebookFriend(friendName, facebookIdFromAPI, friendPictureUrl);

                    tempFriendsDictionary.Add(facebookIdFromAPI, addingFriend);
                }

                // The Graph data holds no game data, so the dictionary goes to the server merge,
                // which delivers the callback.
                StartCoroutine(UpdateFriendsListWithTitanData(tempFriendsDictionary, callback));
            }
        });
    }

    private IEnumerator UpdateFriendsListWithTitanData(Dictionary<string, FacebookFriend> fbDatas, GetFriendsListCallBack callback = null) {

        // A null dictionary still answers the callback, with an empty list.
        if (fbDatas == null) {

            Debug.LogWarning("User has no friends!");
            if (callback != null) {

                callback(new List<FacebookFriend>(0));
            }
            yield break;
        }

        // Only the Graph IDs are sent; the answer is deserialized below as a list of
        // FacebookFriend records.
        TitanWWW tWww = new TitanWWW(Properties.instance.urls.client.facebook.getFriendsList, fbDatas.Keys.ToArray(), false, false);
        
        yield return StartCoroutine(CommunicationUtils.Instance.WaitForRequest(tWww));

        // On a failed request the cache is left untouched and the callback is not invoked.
        if (tWww.answer.isSuccess) {

            // Json.NET builds each record through FacebookFriend's only constructor, matching
            // friendName, facebookId and friendPictureUrl by name, and then fills the public
            // fields present in the answer.
            List<FacebookFriend> titanFriends = JsonConvert.DeserializeObject<List<FacebookFriend>>(tWww.answer.text);
           
            Dictionary<string, FacebookFriend> updatedFriends = new Dictionary<string, FacebookFriend>();

            foreach (FacebookFriend friend in titanFriends) {

                if (fbDatas.ContainsKey(friend.facebookId)) {

                    // Name and picture URL come from the Graph entry with the same ID and
                    // overwrite whatever the server record held.
                    FacebookFriend friendData = fbDatas[friend.facebookId];
                    friend.friendName = friendData.friendName;
                    friend.friendPictureUrl = friendData.friendPictureUrl;

                    if (friendsCache != null && friendsCache.ContainsKey(friend.facebookId)) {

                        // A friend cached with DateTime.MaxValue keeps that value when the
                        // server's availability time already lies before TitanUtcNow; a server
                        // time in the future replaces it.
                        if (friendsCache[friend.facebookId].buildTimeReductionAvailableAt == DateTime.MaxValue && friend.buildTimeReductionAvailableAt.ToUniversalTime() < TitanTime.TitanUtcNow()) {
                            friend.buildTimeReductionAvailableAt = DateTime.MaxValue;
                        }
                    }

                    // If the server repeats an ID, the first record wins.
                    if (!updatedFriends.ContainsKey(friend.facebookId)) {
                        updatedFriends.Add(friend.facebookId, friend);
                    }

                } else if(friend.facebookId == LunaFacebookId) {

                    // The LunaFacebookId record is kept without Graph data, so its name and
                    // picture URL are whatever the server sent.
                    updatedFriends.Add(friend.facebookId, friend);
                }
                else {
                    Debug.LogWarning(string.Format("No facebook data for friend with fb ID: {0}", friend.facebookId));
                }
            }

            // Friends missing from the server answer drop out of the cache, because the cache is
            // replaced rather than merged.
            friendsCache = updatedFriends;

            if (callback != null) {
                callback(friendsCache.Values.ToList());
            }
        }
    }

    /// <summary>
    /// The texture is cached on the friend object, so later calls reuse it once a download has
    /// succeeded.
    /// </summary>
    public void SetFriendsPicture(FacebookFriend friend, RawImage imageContainer) {

        if (friend.friendPicture != null) {
            imageContainer.texture = friend.friendPicture;
        }
        else {
            StartCoroutine(GetFriendsPicture(friend, imageContainer));
        }
    }

    private IEnumerator GetFriendsPicture(FacebookFriend friendObject, RawImage imageContainer) {
        if (friendObject.facebookId == LunaFacebookId) {
            friendObject.friendPicture = lunaPicture;
            imageContainer.texture = lunaPicture;
            yield break;
        }

        WWW www = new WWW(friendObject.friendPictureUrl);
        
        yield return www;

        // On a download error the image keeps its current texture and friendPicture stays null, so
        // the next SetFriendsPicture call tries again.
        if (www.error != null) {

            Debug.LogError(www.error);
            yield break;
        }

        friendObject.friendPicture = www.texture;
        imageContainer.texture = www.texture;
    }

	/// <summary>
	/// An invite is counted only when the dialog was neither cancelled nor failed and returned a
	/// result dictionary; the dictionary's entry count is the tracked amount.
	/// </summary>
	public void InviteFriends() {
        
        FB.Mobile.AppInvite(new System.Uri(string.Format("https://fb.me/{0}", APPLINK_ID)), callback: (IAppInviteResult result) => {
            // no error and not cancelled
            if(!result.Cancelled && string.IsNullOrEmpty(result.Error) && result.ResultDictionary != null) {
                Analytics.DeltaTrackSocial("fbInvitationSent", result.ResultDictionary.Count);
            }
        });
	}


    #region FB SDK Methods

    /// <summary>
    /// Freezes game time while Facebook UI covers Unity and sets it to 1 when Unity is shown again,
    /// whatever the scale was before.
    /// </summary>
    private void OnHideUnity(bool isUnityShown) {
        if (FB.IsInitialized) {
            if (!isUnityShown)
                Time.timeScale = 0;
            else
                Time.timeScale = 1;
        }
    }

    /// <summary>
    /// Should be called after ini procedure is finihed
    /// </summary>
    private void FBInitCallback() {
        // After a successful init the app is activated and the launch app link is checked; a URL
        // whose query contains request_ids counts as one accepted invitation.
        if (FB.IsInitialized) {
            FB.ActivateApp();
            Debug.Log("[FB] Facebook SDK activated with appID = " + FacebookSettings.AppId);

            FB.GetAppLink(callback: (IAppLinkResult result) => {
                if(!string.IsNullOrEmpty(result.Url) && new Uri(result.Url).Query.IndexOf("request_ids") != -1) {
                    Analytics.DeltaTrackSocial("fbInvitationAccept", 1);
                }
            });
        }
        else {
            // can't do much if init failed
            Debug.LogError("[FB] Facebook SDK initializtion failed");
        }
    }

    /// <summary>
    /// The callback runs after the server registration, or directly on cancel or error. When the
    /// user is already logged in, only a log line is written and the callback is not invoked.
    /// </summary>
    public void LoginToFB(System.Action callback) {
        
        if(!FB.IsLoggedIn) {
            
            var perms = new List<string>() { "public_profile", "user_friends" };
            FB.LogInWithReadPermissions(perms, delegate(ILoginResult result) {
                // result contains information of login process
            
                if (FB.IsLoggedIn) {
                    
                    // logging in went well
                    Debug.Log("[FB] Login successful, Facebook ID: " + result.AccessToken.UserId);
                    // The ID is stored before the server call, so ForceCurrentPlayer can read it
                    // back if the override popup appears.
                    PlayerPrefs.SetString(PLAYER_PREFS_KEY_FACEBOOK_ID, result.AccessToken.UserId);
                    
                    // we have to check if user has really granted permissions for friends query
                    if(!result.AccessToken.Permissions.Contains("user_friends")) {
                        Debug.LogWarning("[FB] No premission to access friends list granted!");
                    }
                    else {
                        hasFriendsListAccess = true;
                    }

                    StartCoroutine(RegisterOnServer(result.AccessToken.UserId, callback));
                } else if (result.Cancelled) {
                    // login canceled
                    Debug.Log("[FB] Facebook authentification cancelled");
                    callback();
                } else {
                    // error happend
                    Debug.LogError("[FB] Facebook authentification failed - " + result.Error.ToString());
                    callback();
                }
            });
        }
        else {
            Debug.Log(string.Format("[FB] User with the ID {0} already logged in", facebookUserID));
        }
    }

    /// <summary>
    /// The server either saves this Facebook ID for the current player or reports the name and xp
    /// of a different player already bound to it.
    /// </summary>
    private IEnumerator RegisterOnServer(string playerID, System.Action callback) {

        string registerUrl = string.Format(Properties.instance.urls.client.facebook.connectToFacebook, playerID);
        TitanWWW tWww = new TitanWWW(registerUrl);
       
        yield return StartCoroutine(CommunicationUtils.Instance.WaitForRequest(tWww));
       
        if (tWww.answer.isSuccess) {
           
            Dictionary<string, object> result = Json.Deserialize(tWww.answer.text) as Dictionary<string, object>;

            // The connect reward is granted once per player, guarded by
            // FacebookConnectRewardReceived, before the server's answer about the ID is examined.
            if (!PlayerDataManager.Instance.FacebookConnectRewardReceived) {
                Analytics.DeltaTrackSocial("fbConnect", 1);
                PlayerDataManager.Instance.WinResourcesLocal(GameSettingsManager.Instance.GameSettings.connectToFacebookReward, CurrencySource.FACEBOOK_CONNECT_REWARD, false);
                PlayerDataManager.Instance.FacebookConnectRewardReceived = true;
            }

            MiscButtons.Instance.UpdateButtons();

            if ((bool)result["facebookIdSaved"]) {
                
                Debug.Log("Facebook ID registered successfully");
                if (callback != null) {
                    callback();
                }
            }
            else {
                // user trying to connect with player that already exists (player is identified by fb ID)
                string playerName = (string)result["name"];
                // MiniJSON parses JSON integers as long, so the boxed xp must be unboxed as long
                // before narrowing to int; a direct int cast would throw.
                int playerLevel = GameSettingsManager.Instance.GameSettings.Xp2Level((int)(long)result["xp"]);
                Debug.Log(string.Format("Facebook player with the name {0} level {1} already exist", playerName, playerLevel));

                // ask to to if override local player or not
                string overridePopupMessage = string.Format(LocalizationController.instance.Localize("Override_Connected_Player_Facebook"), playerName, playerLevel);
                CommonUi.Instance.ShowPlayerOverridePopup(overridePopupMessage, SceneController.Instance.ReloadApplication, ForceCurrentPlayer, PlayerOverrideCancelled);

                registerCallback = callback; //trigger callback after user has chosen - new player set or cancelled
            }
        }
        else {
            // On a failed request the callback is still called.
            Debug.LogError("Can't register facebook player ID on the server");
            if (callback != null) {
                callback();
            }
        }
    }

    /// <summary>
    /// Cancelling logs out, which deletes the stored ID and the friends cache, and then finishes
    /// the login with the parked callback.
    /// </summary>
    private void PlayerOverrideCancelled() {

        Logout();
        if (registerCallback != null) {
            registerCallback();
        }
    }

    /// <summary>
    /// Needs the ID saved by LoginToFB; without one the application is reloaded instead.
    /// </summary>
    public void ForceCurrentPlayer() {

        string facebookUserID = this.facebookUserID;
        if (!string.IsNullOrEmpty(facebookUserID)) {
            StartCoroutine(ForceCurrentPlayerInternal(facebookUserID));
        }
        else {
            Debug.LogError("Facebook user ID not found!");
            SceneController.Instance.ReloadApplication();
        }
    }

    private IEnumerator ForceCurrentPlayerInternal(string playerID) {

        string overwriteUrl = string.Format(Properties.instance.urls.client.facebook.overwritePlayer, playerID);
        TitanWWW tWww = new TitanWWW(overwriteUrl); 
        
        yield return StartCoroutine(CommunicationUtils.Instance.WaitForRequest(tWww));
       
        if (tWww.answer.isSuccess) {
           
            Dictionary<string, object> result = Json.Deserialize(tWww.answer.text) as Dictionary<string, object>;

            // The server reports whether it bound the ID to the local player; when it did not, the
            // application reloads.
            if ((bool)result["facebookIdSaved"]) {

                Debug.Log("FB player was overridden by new one: " + result["name"]);
            }
            else {

                Debug.Log("FB player wasn't overridden. Use this player: " + result["name"]);
                SceneController.Instance.ReloadApplication();
            }
        }

        // The parked callback runs whatever the request outcome, including after a reload was
        // requested.
        if (registerCallback != null) {
            registerCallback();
        }
    }

    /// <summary>
    /// The stored ID and the friends cache are cleared before the SDK session ends.
    /// </summary>
    public void Logout() {
        Debug.Log("[FB] Logged out");

        PlayerPrefs.DeleteKey(PLAYER_PREFS_KEY_FACEBOOK_ID);
        ClearCache();

        FB.LogOut();
    }

    public void ClearCache() {

        friendsCache = null;
    }

    /// <summary>
    /// On resume an initialized SDK is re-activated; otherwise init is retried only once the scene
    /// has loaded.
    /// </summary>
    public void Resume(){
        if (FB.IsInitialized) {
            FB.ActivateApp();
        }
        else{
            if(SceneController.Instance.Loaded)
                FB.Init(new InitDelegate(FBInitCallback), new HideUnityDelegate(OnHideUnity));
        }
    }

    #endregion

    #region FB SDK LogEvents Methods

    public void LogSimpleEvent(string evenName) {
        FB.LogAppEvent(evenName);
    }

    public void LogTutorialCompleted() {
        FB.LogAppEvent(AppEventName.CompletedTutorial);
    }

    /// <summary>
    /// The product ID is the only custom parameter of the purchase event.
    /// </summary>
    public void LogInAppPurchase(float price, string currency, string productID) {
        var param = new Dictionary<string, object>();
        param.Add("productId", productID);
        FB.LogPurchase(price, currency, param);
    }

    #endregion

}

/// <summary>
/// The first three fields and the picture come from Facebook; the rest are filled from the game
/// server's friend records.
/// </summary>
public class FacebookFriend {

    public string friendName;
    public string facebookId;
    public string friendPictureUrl;
    /// <summary>
    /// Downloaded texture cached by GetFriendsPicture; null until a download succeeds.
    /// </summary>
    public Texture friendPicture;

    public string name;
    public int xp;
    public int score;
    public int power;
    public long buildTimeReduction;
    public DateTime buildTimeReductionAvailableAt;
    public bool active;
    public AllianceData allianceData;
    public string shipID;

    public FacebookFriend(string friendName, string facebookId, string friendPictureUrl) {

        this.friendName = friendName;
        this.facebookId = facebookId;
        this.friendPictureUrl = friendPictureUrl;
    }

    public override string ToString() {

        return string.Format("Facebook Friend Data:\nfirst name: {0}\nplayer name: {1}\nfacebook ID: {2}\npicture URL: {3}\npicture loaded: {4}\nxp: {5}\nscore: {6}\nship power: {7}\ntime reduction: {8} available at: {9}\nis active: {10}\nship ID: {11}",
            friendName, name, facebookId, friendPictureUrl, friendPicture != null, xp, score, power, buildTimeReduction, buildTimeReductionAvailableAt.ToString(), active, shipID);
    }
}
