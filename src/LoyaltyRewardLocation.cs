/*
 * Shows and collects a loyalty reward pickup inside a starmap region. Awake caches the collider
 * and all child renderers and hides them; a region later calls Set(true) to show the pickup.
 * Collect hides it again and plays a particle effect. It shows floating text with the amount
 * returned by PlayerDataManager.CollectLoyalty and sends the collect request to the server in a
 * coroutine. It also removes the parent region's id from the '|'-separated PlayerPrefs list that
 * StarmapRegion reads to decide where rewards appear. OnDestroy releases the spawned effect and
 * text.
 */
using UnityEngine;
using System.Collections;

public class LoyaltyRewardLocation : MonoBehaviour
{
    //------------------------------------
    // Variables
    //------------------------------------

    public ParticleSystem collectionEffect;
    public Color textEffectColor;

    //defines floaty text movement per second
    public Vector3 floatingTextSpeed;
    public int floatingTextFontSize;

    /// <summary>
    /// GameObject of the spawned collection effect, destroyed in OnDestroy together with this
    /// object.
    /// </summary>
    private GameObject particleInstance;
    private Collider rewardCollider;
    private Renderer[] rewardRenderers;
    /// <summary>
    /// Floating text object from CommonUi; OnDestroy hands it back to ObjectPoolManager.Reset
    /// instead of destroying it.
    /// </summary>
    private GameObject textInstance;

    //------------------------------------
    // Event Functions / Coroutines
    //------------------------------------

    void Awake()
    {
        rewardCollider = GetComponent<Collider>();
        // The true argument includes inactive children, so renderers on currently disabled child
        // objects are toggled too.
        rewardRenderers = GetComponentsInChildren<Renderer>(true);
        // Starts hidden and unclickable; only an explicit Set(true) makes the reward appear.
        Set(false);
    }

    //------------------------------------
    // Other Functions
    //------------------------------------

    public void Set(bool setEnabled)
    {
        // Toggles only the collider and renderers, not the GameObject, so this component stays
        // active for its coroutine and OnDestroy cleanup while hidden.
        rewardCollider.enabled = setEnabled;
        for (int i = 0; i < rewardRenderers.Length; i++)
        {
            rewardRenderers[i].enabled = setEnabled;
        }
    }

    public void Collect()
    {
        StarmapUi.Instance.PlayGemCollectionSound();

        ParticleSystem effect = Instantiate<ParticleSystem>(collectionEffect);
        effect.Play();
        effect.transform.position = transform.position;
        Destroy(effect, effect.duration);
        // Hidden, with its collider off, before the server request is sent.
        Set(false);
        //save to destroy everything if this gets destroyed
        particleInstance = effect.gameObject;

        // The server request runs on its own; the floating text and the PlayerPrefs update below
        // happen without waiting for its answer.
        StartCoroutine(CollectInternal());

        //spawn floaty text
        textInstance = CommonUi.Instance.MakeFloatingText(transform.position,
            "+" + PlayerDataManager.Instance.CollectLoyalty(), textEffectColor, floatingTextSpeed, floatingTextFontSize);

        //remove this loyaltyreward from playerpref list
        if (PlayerPrefs.HasKey("LoyaltyRewardPreviousLocations"))
        {
            // List entries are region ids, so the id comes from the enclosing StarmapRegion.
            // Example: a stored "r1|r2|r3" with "r2" removed is written back as "r1|r3".
            string locationId = GetComponentInParent<StarmapRegion>().data.regionId;
            //working with lists and arrays makes everything easier
            var locations = new System.Collections.Generic.List<string>(PlayerPrefs.GetString("LoyaltyRewardPreviousLocations").Split('|'));
            locations.Remove(locationId);
            PlayerPrefs.SetString("LoyaltyRewardPreviousLocations", string.Join("|", locations.ToArray()));
        }
    }

    private IEnumerator CollectInternal()
    {
        string url = Properties.instance.urls.client.collectLoyalty;
        TitanWWW www = new TitanWWW(url);
        yield return StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www, false));
        // On failure the player gets a localized message, and a full sync is started on
        // SceneController rather than on this object before the exception ends the coroutine.
        if (!www.answer.isSuccess)
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_CollectLoyalty_Reward"));
            SceneController.Instance.StartCoroutine(PlayerDataManager.Instance.SyncWithServer());
            throw new TitanException("Collecting loyalty reward failed", www.answer.statusCode);
        }
    }

    void OnDestroy()
    {
        Destroy(particleInstance);
        if (textInstance != null)
        {
            ObjectPoolManager.Instance.Reset(textInstance);
        }
    }
}
