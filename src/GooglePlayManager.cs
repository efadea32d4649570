using UnityEngine;

/// <summary>
/// Google Play Games sign-in and achievements through Unity's Social API. The sign-in result goes
/// to CommunicationUtils, which then authenticates with the platform id.
/// </summary>
public class GooglePlayManager : MonoBehaviour
{
    public static GooglePlayManager Instance { get; private set; }

    internal void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// showAchievementsAfter opens the achievement list once the sign-in has succeeded.
    /// </summary>
    public void Login(bool showAchievementsAfter)
    {
        Social.localUser.Authenticate(success =>
        {
            CommunicationUtils.Instance.SocialLoginCallback(success);
            if (success && showAchievementsAfter)
            {
                Social.ShowAchievementsUI();
            }
        });
    }

    public void ReportAcheivement(string achievementKey)
    {
        if (Social.localUser.authenticated && !string.IsNullOrEmpty(achievementKey))
        {
            Social.ReportProgress(achievementKey, 100.0, success => Debug.Log("Achievement " + achievementKey + " reported: " + success));
        }
    }

    public void ShowAchievementPanel()
    {
        if (Social.localUser.authenticated)
        {
            Social.ShowAchievementsUI();
        }
        else
        {
            Login(true);
        }
    }
}
