/*
 * Shows one hero, or an empty slot, as a card. Awake caches the card's child objects by fixed
 * paths. UpdateUI renames the card, turns on the overlay that matches the card type and fills in
 * portrait, level, weapon, rarity and stars from the hero. For XP_GAIN cards it shows the level
 * and bar as they were before the last gain, then animates them up to the current value.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.UI;

/// <summary>
/// Controls the appearance of a hero card given a certain hero type.
/// </summary>
public class HeroCard : MonoBehaviour {
	public Hero hero;

	Image portrait;
	GameObject levelContainer;
	TMPro.TextMeshProUGUI levelText;
	Image weaponType;
	GameObject active;
	GameObject fusionPreview;
	GameObject selectedForFusion;
	GameObject enemy;
	GameObject newHero;
	StarContainer starContainer;
	GameObject elite;
	GameObject legendary;
	GameObject xpContainer;
	Slider xpSlider;

	void Awake () {
		portrait = transform.Find ("Mask/Portrait").GetComponent<Image> ();
		levelContainer = transform.Find ("Level").gameObject;
		levelText = transform.Find ("Level/Text").GetComponent<TMPro.TextMeshProUGUI>();
		weaponType = transform.Find ("WeaponType").GetComponent <Image> ();
		active = transform.Find ("Active").gameObject;
		fusionPreview = transform.Find ("FusionPreview").gameObject;
		selectedForFusion = transform.Find ("SelectedForFusion").gameObject;
		enemy = transform.Find ("Enemy").gameObject;
		starContainer = transform.Find ("StarContainer").GetComponent<StarContainer> ();
		elite = transform.Find ("Elite").gameObject;
		legendary = transform.Find ("Legendary").gameObject;
		newHero = transform.Find ("Glow").gameObject;
		xpContainer = transform.Find ("XPSlider").gameObject;
		xpSlider = xpContainer.transform.Find ("Slider").GetComponent<Slider> ();
	}

	public void UpdateUI(Hero hero, HeroCardType cardType, bool markHeroIfEvolvable = false, bool isNewHero = false) {
        this.hero = hero;

        if (hero != null) {
            // The object name includes the localized hero name, stars, level and card type, so
            // each card is easy to identify in the scene hierarchy.
            name = string.Format ("HeroCard {3} ({0} stars:{1} level:{2})", this.hero.GetHeroType ().GetLocalizedName (), hero.GetCurrentStarLevel (), hero.GetLevel (), cardType);
        } else {
            name = string.Format ("HeroCard {0} (empty)", cardType);
        }
		active.SetActive (cardType == HeroCardType.ACTIVE);
		fusionPreview.SetActive (cardType == HeroCardType.FUSION_PREVIEW);
		selectedForFusion.SetActive (cardType == HeroCardType.SELECTED);
		enemy.SetActive (cardType == HeroCardType.ENEMY);
        newHero.SetActive(isNewHero);

		xpContainer.SetActive (cardType == HeroCardType.XP_GAIN);
		starContainer.gameObject.SetActive (cardType != HeroCardType.XP_GAIN);
		
		if(hero != null) {
			
			portrait.gameObject.SetActive(true);
            portrait.sprite = hero.GetHeroType().GetSmallImage(cardType != HeroCardType.ENEMY);
			
			// The level badge appears only for heroes in the normal category whose level is not
			// -1.
			levelContainer.SetActive(hero.GetLevel() != -1 && hero.GetCategory() == HeroCategory.NORMAL_HERO);
			// An XP_GAIN card subtracts the last XP gain, so it first shows the level before that
			// gain; animateXPGain then counts it up.
			levelText.text = hero.GetLevel(cardType == HeroCardType.XP_GAIN ? -hero.lastXPGain : 0).ToString();
			
			weaponType.sprite = hero.GetHeroType().GetWeaponTypeImage();
			weaponType.gameObject.SetActive(true);
			
			elite.SetActive(hero.GetHeroType().GetRarityType() == Hero.HeroRarityType.ELITE);
			legendary.SetActive(hero.GetHeroType().GetRarityType() == Hero.HeroRarityType.LEGENDARY);
		
			bool glowing = markHeroIfEvolvable && hero.IsEvolvable();
            starContainer.Set(hero.GetCurrentStarLevel(), hero.GetHeroType().maxStars, glowing);

			if(cardType == HeroCardType.XP_GAIN) {
                xpSlider.value = hero.GetXpFillRatio(-hero.lastXPGain);
                // The coroutine runs on the SceneController because Unity cannot start a coroutine
                // on an inactive object; animateXPGain itself waits until the card is active.
                SceneController.Instance.StartCoroutine(animateXPGain());
            }
		} else {
			
			portrait.gameObject.SetActive(false);
			levelContainer.SetActive(false);
			weaponType.gameObject.SetActive(false);
			starContainer.gameObject.SetActive(false);
			elite.SetActive(false);
			legendary.SetActive(false);
		
		}
		
	}

	IEnumerator animateXPGain() {
		while (! gameObject.activeSelf) {
			yield return new WaitForSeconds(0.1f);
		}
		yield return new WaitForSeconds(0.2f);
		float animationTime = 0.5f;
		float smoothness = 10;

		// With a last gain of 100 and smoothness 10, xpDiff starts at -100 and rises by 10 per
		// step. The loop stops once |xpDiff| is at most 5, after 10 steps of 0.05 seconds, so
		// about 0.5 seconds in total. A gain of 0 skips the loop.
		float xpDiff = - hero.lastXPGain; // + for levelup regress
		while (Mathf.Abs(xpDiff) > Mathf.Abs(hero.lastXPGain) / smoothness / 2) {
			xpDiff += hero.lastXPGain / smoothness;
			// xpDiff is truncated to an int each step, and the level and bar are recomputed from
			// that offset, so the level ticks up when the bar passes a level boundary.
			levelText.text = hero.GetLevel((int)xpDiff).ToString();
			xpSlider.value = hero.GetXpFillRatio((int)xpDiff);
			yield return new WaitForSeconds(animationTime/smoothness);
		}
	}

	public enum HeroCardType {
		NORMAL,
		ACTIVE,
		SELECTED,
		FUSION_PREVIEW,
		ENEMY,
		XP_GAIN
	}
}
