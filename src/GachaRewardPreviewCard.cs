/*
 * Renders one reward card, either from a preview id string or from an actual Loot result, and can
 * play a staged reveal animation. Animate fades and scales the image, then each star in turn, then
 * the text, checking IsAnimated after every wait. ResetAnimation clears that flag, so a running
 * Animate exits at its next check, and it snaps all visuals to their final state.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class GachaRewardPreviewCard : MonoBehaviour
{

    /// <summary>
    /// True only while Animate runs; it is cleared at the end of Animate or by ResetAnimation.
    /// </summary>
    public bool IsAnimated { get; private set; }

    public Image background;

    public Image hero;
    public Image currency;

    public StarContainer starContainer;

    public TextMeshProUGUI topLine;
    public TextMeshProUGUI bottomLine;

    public GameObject elite;
    public GameObject legendary;

    /// <summary>
    /// Alpha and scale that the image starts from before it grows to 1 over imageDuration seconds.
    /// The star settings work the same way for each star.
    /// </summary>
    public float imageStartAlpha; 
    public float imageDuration;
    public float imageStartScale;

    public float starDuration;
    public float starStartScale;

    public float textDuration;

    public TitanClickable clickable;

    /// <summary>
    /// For a currency id, builds a one-unit currency bag to get the icon and tooltip. For a hero
    /// id, it wraps the type in a fresh HeroData only to obtain its tooltip. Stars are shown full
    /// and no amount is printed.
    /// </summary>
    public void UpdateDisplay(string content)
    {
        if (CurrencyBag.IsCurrency(content))
        {
            hero.gameObject.SetActive(false);
            currency.gameObject.SetActive(true);
            CurrencyBag currencyBag = new CurrencyBag();
            currencyBag.SetFieldAmount(content, 1);
            LootDisplay display = currencyBag.GetDisplays()[0];
            currency.overrideSprite = display.icon;
            starContainer.gameObject.SetActive(false);
            topLine.text = CurrencyBag.GetLocalizedName(content);
            bottomLine.text = string.Empty;
            elite.SetActive(false);
            legendary.SetActive(false);
            clickable.SetText(display.toolTip);
        }
        else
        {
            hero.gameObject.SetActive(true);
            currency.gameObject.SetActive(false);
            Hero.HeroType h = GachaUi.Instance.GetHeroType(content);
            hero.overrideSprite = h.GetFullImage();
            starContainer.gameObject.SetActive(true);
            starContainer.Set(h.maxStars, h.maxStars);
            topLine.text = h.GetLocalizedName();
            bottomLine.text = string.Empty;
            elite.SetActive(h.GetRarityType() == Hero.HeroRarityType.ELITE);
            legendary.SetActive(h.GetRarityType() == Hero.HeroRarityType.LEGENDARY);

            Hero.HeroData data = new Hero.HeroData();
            data.heroType = h;
            clickable.SetText(data.GetDisplay().toolTip);
        }
    }


    /// <summary>
    /// Shows a rolled reward with its real star count or currency amount. The tooltip comes from
    /// the reward's first display.
    /// </summary>
    public void UpdateDisplay(Loot reward)
    {
        clickable.SetText(reward.GetDisplays()[0].toolTip );
        if (reward.heroes != null)
        {
            // Each hero overwrites the same widgets, so with several heroes only the last one
            // stays visible. An empty array leaves the previous visuals unchanged.
            for (int i = 0; i < reward.heroes.Length; i++)
            {
                hero.gameObject.SetActive(true);
                currency.gameObject.SetActive(false);
                var h = reward.heroes[i].heroType;
                hero.overrideSprite = h.GetFullImage();
                starContainer.gameObject.SetActive(true);
                starContainer.Set(reward.heroes[i].currentStars, reward.heroes[i].heroType.maxStars);
                topLine.text = h.GetLocalizedName();
                bottomLine.text = string.Empty;
                elite.SetActive(reward.heroes[i].heroType.GetRarityType() == Hero.HeroRarityType.ELITE);
                legendary.SetActive(reward.heroes[i].heroType.GetRarityType() == Hero.HeroRarityType.LEGENDARY);
            }
        }
        else
        {
            // A reward without heroes is treated as currency, and the first display's amount goes
            // on the bottom line.
            hero.gameObject.SetActive(false); 
            currency.gameObject.SetActive(true);
            LootDisplay display = reward.currency.GetDisplays()[0];
            currency.overrideSprite = display.icon;
            starContainer.gameObject.SetActive(false);
            topLine.text = display.localizedName;
            bottomLine.text = display.amount.ToString();
            elite.SetActive(false);
            legendary.SetActive(false);
        }
    }


    /// <summary>
    /// Starts from a hidden state: the image at its start alpha and scale, and the text and stars
    /// fully transparent.
    /// </summary>
    public IEnumerator Animate()
    {
        IsAnimated = true;
        float timer = Time.time;

        // Animate image
        Color color = hero.color;
        color.a = imageStartAlpha;
        hero.color = color;
        currency.color = color;

        currency.transform.localScale = hero.transform.localScale = new Vector3(imageStartScale, imageStartScale, imageStartScale);

        // Hide text
        topLine.color = new Color(1, 1, 1, 0);
        bottomLine.color = new Color(1, 1, 1, 0);

        // Passing true includes inactive children, so stars that are currently hidden are also
        // faded in and reset.
        Image[] starImages = starContainer.transform.GetComponentsInChildren<Image>(true);
        foreach (var star in starImages)
        {
            star.color = new Color(1, 1, 1, 0);
        }

        // Progress is 0 before the first wait, and each pass applies the value from the previous
        // pass, so the snap to white after the loop covers the last step. With imageStartScale 0.5
        // and progress 0.5, the scale is 0.75.
        float progress = (Time.time - timer) / imageDuration;
        while (progress < 1)
        {
            yield return new WaitForSeconds(0.01f);

            if (!IsAnimated)
            {
                yield break;
            }

            hero.color = new Color(1, 1, 1, imageStartAlpha + (progress) * (1 - imageStartAlpha));
            float scale = imageStartScale + (progress) * (1 - imageStartScale);
            hero.transform.localScale = new Vector3(scale, scale, scale);
            progress = (Time.time - timer) / imageDuration;

            // The background joins the fade only from this point, copying the hero's colour and
            // scale.
            currency.color = background.color = hero.color;
            background.transform.localScale = currency.transform.localScale = hero.transform.localScale;
        }

        hero.color = Color.white;
        background.color = Color.white;
        currency.color = Color.white;

        hero.transform.localScale = Vector3.one;
        background.transform.localScale = Vector3.one;
        currency.transform.localScale = Vector3.one;

        // Animate stars
        foreach (var star in starImages)
        {
            // Stars are revealed one after another. Each one takes starDuration and fades from
            // alpha 0 to 1 while growing from starStartScale.
            timer = Time.time;

            progress = (Time.time - timer) / starDuration;
            while (progress < 1)
            {
                yield return new WaitForSeconds(0.01f);
                if (!IsAnimated)
                {
                    yield break;
                }

                star.color = new Color(1, 1, 1, progress);
                float scale = starStartScale + (progress) * (1 - starStartScale);
                star.transform.localScale = new Vector3(scale, scale, scale);
                progress = (Time.time - timer) / starDuration;
            }
            star.color = Color.white;
            star.transform.localScale = Vector3.one;
        }

        timer = Time.time;

        // The text fades in last, and both lines share one alpha.
        progress = (Time.time - timer) / textDuration;
        while (progress < 1)
        {
            yield return new WaitForSeconds(0.01f);
            if (!IsAnimated)
            {
                yield break;
            }
            topLine.color = new Color(1, 1, 1, progress);
            bottomLine.color = topLine.color;
            progress = (Time.time - timer) / textDuration;
        }
        topLine.color = Color.white;
        bottomLine.color = Color.white;

        IsAnimated = false;
    }

    /// <summary>
    /// Snaps every element to full opacity and scale 1 and clears IsAnimated, which also makes a
    /// running Animate stop at its next check.
    /// </summary>
    public void ResetAnimation()
    {
        hero.color = Color.white;
        background.color = Color.white;
        currency.color = Color.white;
        hero.transform.localScale = Vector3.one;
        background.transform.localScale = Vector3.one;
        currency.transform.localScale = Vector3.one;

        Image[] starImages = starContainer.transform.GetComponentsInChildren<Image>(true);
        foreach (var star in starImages)
        {
            star.color = Color.white;
            star.transform.localScale = Vector3.one;
        }


        topLine.color =Color.white;
        bottomLine.color = Color.white;

        IsAnimated = false;
    }
}
