/*
 * Draws a hero's star row and can make the stars bounce in turn. Set creates the star images once,
 * sized from the game settings' star progression. It then shows maxStars of them, fills the first
 * currentStars with a sprite chosen by the rarity that maxStars maps to, and resets their scale.
 * When bouncing is on, Update scales each star up and back in sequence, then waits for a pause
 * time kept in a static field shared by every container, so rows that finish close together start
 * again together.
 */
using UnityEngine;
using UnityEngine.UI;

public class StarContainer : MonoBehaviour
{
    private bool bounceStars;
    private int currentBouncingStar;
    /// <summary>
    /// Each star takes 0.1 s: 0.05 s up to 1.3× and 0.05 s back.
    /// </summary>
    private float bounceTimePerStar = 0.1f;
    private float nextBounceTime;
    private static float nextBouncePauseOverTime;
    private float pauseTimeAfterBounce = 2f;
    private float bounceScaleFactor = 1.3f;
    private Image[] stars;

    public void Set(int currentStars, int maxStars, bool bounceStars = false)
    {
        // One fewer star than the progression has entries; the array is built only on the first
        // call and reused afterwards.
        int length = GameSettingsManager.Instance.GameSettings.heroSettings.starProgression.Length - 1;
        if (this.stars == null)
        {
            this.stars = new Image[length];
            for (int index = 0; index < length; ++index)
            {
                Image child = Object.Instantiate<Image>(Properties.instance.starSprites.prefab);
                child.transform.SetParent(this.transform, false);
                this.stars[index] = child;
            }
        }
        this.bounceStars = bounceStars;
        // Any value past the array end makes the next Update start a fresh cycle through the pause
        // branch.
        this.currentBouncingStar = 999;
        Hero.HeroRarityType rarityType = Hero.GetRarityType(maxStars);
        float num = 0.0f;
        for (int index1 = 0; index1 < length; ++index1)
        {
            if (index1 >= maxStars)
            {
                this.stars[index1].gameObject.SetActive(false);
            }
            else
            {
                this.stars[index1].gameObject.SetActive(true);
                GameObject gameObject = this.stars[index1].transform.Find("Legendary").gameObject;
                gameObject.SetActive(false);
                Sprite sprite;
                if (index1 < currentStars)
                {
                    switch (rarityType)
                    {
                        case Hero.HeroRarityType.LEGENDARY:
                            sprite = Properties.instance.starSprites.filledLegendary;
                            Transform transform = gameObject.transform.Find("Glow");
                            // Legendary glows copy the z rotation of the first star's glow, so all
                            // filled glows point the same way.
                            if (index1 == 0)
                                num = transform.rotation.eulerAngles.z;
                            transform.rotation = Quaternion.Euler(new Vector3(0.0f, 0.0f, num));
                            gameObject.SetActive(true);
                            break;
                        case Hero.HeroRarityType.ELITE:
                            sprite = Properties.instance.starSprites.filledElite;
                            break;
                        default:
                            sprite = Properties.instance.starSprites.filled;
                            break;
                    }
                }
                else
                    sprite = Properties.instance.starSprites.empty;
                this.stars[index1].sprite = sprite;
                // Clears any scale left over from an unfinished bounce.
                this.stars[index1].transform.localScale = Vector3.one;
            }
        }
    }

    internal void Update()
    {
        if (!this.bounceStars)
            return;
        // The cycle walks the whole array, hidden stars included: 6 stars take 0.6 s, followed by
        // the pause.
        if (this.stars.Length <= this.currentBouncingStar)
        {
            this.currentBouncingStar = 0;
            // If the shared pause has already ended, a new one starts 2 s from now; otherwise this
            // row joins the pause already running.
            if ((double) StarContainer.nextBouncePauseOverTime < (double) Time.time)
                StarContainer.nextBouncePauseOverTime = Time.time + this.pauseTimeAfterBounce;
            this.nextBounceTime = StarContainer.nextBouncePauseOverTime;
        }
        else
        {
            if ((double) Time.time < (double) this.nextBounceTime)
                return;
            Image star = this.stars[this.currentBouncingStar];
            // Two tweens per star: it grows over half the step, then shrinks back after a delay of
            // that same half.
            LeanTween.scale(star.gameObject, Vector3.one * this.bounceScaleFactor, this.bounceTimePerStar / 2f).setEase(LeanTweenType.easeOutBounce);
            LeanTween.scale(star.gameObject, Vector3.one, this.bounceTimePerStar / 2f).setEase(LeanTweenType.easeOutBounce).setDelay(this.bounceTimePerStar / 2f);
            ++this.currentBouncingStar;
            this.nextBounceTime = Time.time + this.bounceTimePerStar;
        }
    }
}
