/*
 * Builds and keeps a row of loot boxes under this object, one per LootDisplay, each shown either
 * as a hero (portrait, weapon icon, stars, rarity badge) or as a currency (icon and amount). Every
 * public entry point funnels into the GetDisplayBox coroutine, which instantiates the prefab,
 * fills it, optionally attaches an extra prefab and appends the box to displayList. Non-animated
 * boxes are added at once. Animated ones start at scaleDownFrom size, shrink to normal and stay
 * unclickable for animationTime. Clear destroys every tracked box and starts a fresh list.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class LootDisplayContainer : MonoBehaviour
{
    /// <summary>
    /// Starting scale multiplier for animated boxes; 2 means a box appears at double size and
    /// tweens down to 1.
    /// </summary>
    public static float scaleDownFrom = 2f;
    /// <summary>
    /// Upper bound on the shrink tween length; the tween uses the smaller of this and
    /// animationTime.
    /// </summary>
    public static float scaleDownTime = 0.1f;
    /// <summary>
    /// Seconds an animated box stays non-interactable, and also the initial pause in
    /// AnimateAllDisplays before the first box.
    /// </summary>
    public float animationTime = 0.5f;

    /// <summary>
    /// Every box created by GetDisplayBox since the last Clear, in creation order.
    /// </summary>
    private List<LootDisplayBox> displayList = new List<LootDisplayBox>();


    public LootDisplayBox AddOne(LootDisplay lootDisplay, GameObject extraPrefabsNeeded = null, bool forceHeroMaxLevel = false)
    {
        if (lootDisplay == null)
            return null;


        // Unity runs a coroutine synchronously up to its first yield, and with animation off
        // GetDisplayBox adds the box before any yield, so the new box is already last in
        // displayList when Last is called.
        SceneController.Instance.StartCoroutine(GetDisplayBox(lootDisplay, extraPrefabsNeeded, false, forceHeroMaxLevel: forceHeroMaxLevel));
        return displayList.Last();
    }

    public List<LootDisplayBox> Set(LootDisplay[] lootDisplays, GameObject extraPrefabsNeeded = null, bool clear = true, bool forceHeroMaxLevel = false, bool hideAmountOfCurrency = false)
    {
        if (clear)
            Clear();

        // Null input still clears first when clear is true, then returns null instead of the list.
        if (lootDisplays == null) return null;

        foreach (LootDisplay lootDisplay in lootDisplays)
        {
            SceneController.Instance.StartCoroutine(GetDisplayBox(lootDisplay, extraPrefabsNeeded, false, forceHeroMaxLevel: forceHeroMaxLevel, hideAmountOfCurrency: hideAmountOfCurrency));
        }

        return displayList;
    }

    public IEnumerator AddAnimatedDisplay(LootDisplay display, GameObject extraPrefabsNeeded = null, string topTextCurrency = null, bool forceHeroMaxLevel = false)
    {
        // Stopping before Play restarts the reward sound from the beginning each time a box is
        // added.
        CommonUi.Instance.rewardSource.Stop();
        CommonUi.Instance.rewardSource.Play();
        yield return SceneController.Instance.StartCoroutine(GetDisplayBox(display, extraPrefabsNeeded, animateDisplay: true, topTextCurrency: topTextCurrency, forceHeroMaxLevel: forceHeroMaxLevel));
    }

    public IEnumerator AnimateAllDisplays(LootDisplay[] displays, GameObject extraPrefabsNeeded = null)
    {
        // Polls every 0.1 s until this object itself is active and the scene controller reports
        // Loaded.
        while (!gameObject.activeSelf || !SceneController.Instance.Loaded)
        {
            yield return new WaitForSeconds(0.1f);
        }

        yield return new WaitForSeconds(animationTime);


        foreach (LootDisplay lootDisplay in displays)
        {
            // Each box waits out the previous one's full animationTime, so boxes appear one after
            // another; with animationTime 0.5, three displays take a 0.5 s pause plus about 1.5 s.
            yield return StartCoroutine(AddAnimatedDisplay(lootDisplay, topTextCurrency: null));
        }
    }




    public void Clear()
    {
        foreach (LootDisplayBox lootDisplayBox in displayList)
        {
            Destroy(lootDisplayBox.gameObject);
        }
        // A new list is assigned rather than cleared, so a list reference handed out earlier by
        // Set keeps its old, now-destroyed entries.
        displayList = new List<LootDisplayBox>();
    }

    private IEnumerator GetDisplayBox
        (LootDisplay displayInfo,
        GameObject extraPrefabsNeeded,
        bool animateDisplay,
        string topTextCurrency = null,
        bool forceHeroMaxLevel = false,
        bool hideAmountOfCurrency = false)
    {
        LootDisplayBox newDisplay = Instantiate(Properties.instance.lootDisplayBoxPrefab.gameObject).GetComponent<LootDisplayBox>();
        // Passing false for worldPositionStays makes the box take its local layout values under
        // this container.
        newDisplay.transform.SetParent(transform, false);

        if (displayInfo.heroDisplay != null)
        {
            // set it to be a hero display
            newDisplay.HeroGameObject.SetActive(true);
            newDisplay.CurrencyGameObject.SetActive(false);

            //display assets as well
            newDisplay.weaponType.sprite = displayInfo.heroDisplay.weaponTypeImage;
            // With forceHeroMaxLevel the star row shows full, e.g. 5 of 5 instead of 3 of 5.
            newDisplay.starContainer.Set(
                forceHeroMaxLevel ? displayInfo.heroDisplay.maxStars : displayInfo.heroDisplay.currentStars,
                displayInfo.heroDisplay.maxStars,
                false
            );
            newDisplay.elite.SetActive(displayInfo.heroDisplay.heroRarityType == Hero.HeroRarityType.ELITE);
            newDisplay.legendary.SetActive(displayInfo.heroDisplay.heroRarityType == Hero.HeroRarityType.LEGENDARY);
            newDisplay.heroPortrait.sprite = displayInfo.icon;
        }


        else // it is a currency
        {
            // set it to be a currencyDisplay
            newDisplay.CurrencyGameObject.SetActive(true);
            newDisplay.HeroGameObject.SetActive(false);

            //display
            newDisplay.currencyPortrait.sprite = displayInfo.icon;
            // The amount text is filled even when it will be hidden; the flag only toggles whether
            // its object is active.
            newDisplay.bottomText.text = displayInfo.amount.ToString();
            if (hideAmountOfCurrency)
            {
                newDisplay.bottomText.gameObject.SetActive(false);
            }
            else
            {
                newDisplay.bottomText.gameObject.SetActive(true);
            }
            newDisplay.topText.text = topTextCurrency != null ? topTextCurrency : string.Empty;
            newDisplay.elite.SetActive(false);
            newDisplay.legendary.SetActive(false);
        }


        string tooltipText = displayInfo.toolTip;

        TitanClickable titanClickable = newDisplay.GetComponent<TitanClickable>();
        titanClickable.SetText(tooltipText);
        newDisplay.GetComponent<TitanClickable>().SetText(tooltipText);

        if (extraPrefabsNeeded != null)
        {
            GameObject extraPrefab = Instantiate(extraPrefabsNeeded);
            extraPrefab.transform.SetParent(newDisplay.transform, false);
            extraPrefab.transform.SetAsLastSibling();
        }
        // Animated boxes start at scaleDownFrom (2 by default); others at normal size.
        newDisplay.transform.localScale = animateDisplay ? Vector3.one * scaleDownFrom : Vector3.one;

        displayList.Add(newDisplay);

        // With the defaults the box shrinks from 2 to 1 over min(0.5, 0.1) = 0.1 s, then clicks
        // stay disabled until the full 0.5 s has passed.
        if (animateDisplay)
        {
            titanClickable.interactable = false;
            LeanTween.scale(newDisplay.gameObject, Vector3.one, Mathf.Min(animationTime, scaleDownTime));
            yield return new WaitForSeconds(animationTime);
            if (displayList != null && displayList.Count > 0) // in case someone clears it
                titanClickable.interactable = true;
        }
        yield break;
    }
}
