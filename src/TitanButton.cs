/*
 * A button that plays a click sound and briefly grows while pressed. Awake hooks up the sound
 * listener and records the resting scale and anchored position. Pointer down and up run a
 * coroutine that steps the scale between that rest pose and clickScaleFactor, moving the anchored
 * position so the growth stays centered whatever the pivot. SetInteractable and OnEnable put a
 * grayscale material on the button's image while it is not interactable. OnDisable puts the rest
 * pose back and stops the animation.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

public class TitanButton : Button
{
    public static float clickScaleFactor = 1.05f;
    public static float clickScaleTime = 0.05f;
    public bool disableScaling;
    public bool dontChangeImageGrayscale;
    private UnityAction playSoundListener;
    private Vector3 defaultScale;
    private Vector2 defaultPosition;
    private RectTransform rect;
    private Coroutine scalingAnimationCoroutine;

    protected override void Awake()
    {
        base.Awake();
        this.EnableButtonSound();
        this.defaultScale = this.transform.localScale;
        this.rect = (RectTransform) this.transform;
        this.defaultPosition = this.rect.anchoredPosition;
        ColorBlock colors = this.colors;
        // Disabled buttons keep a white tint; the grayscale material marks them instead.
        colors.disabledColor = Color.white;
        this.colors = colors;
    }

    public void EnableButtonSound()
    {
        // Adds the listener at most once, and only when CommonUi exists.
        if (this.playSoundListener != null || !((UnityEngine.Object) CommonUi.Instance != (UnityEngine.Object) null))
            return;
        this.playSoundListener = new UnityAction(() => CommonUi.Instance.PlayButtonSound());
        this.onClick.AddListener(this.playSoundListener);
    }

    public void DisableButtonSound()
    {
        if (this.playSoundListener == null)
            return;
        this.onClick.RemoveListener(this.playSoundListener);
        this.playSoundListener = (UnityAction) null;
    }

    public override void OnPointerDown(PointerEventData data)
    {
        base.OnPointerDown(data);
        // Removing and re-adding moves the sound listener to the end of the runtime listeners,
        // after any that were added since.
        if (this.playSoundListener != null)
        {
            this.onClick.RemoveListener(this.playSoundListener);
            this.onClick.AddListener(this.playSoundListener);
        }
        if (!this.interactable || this.disableScaling)
            return;
        // The rest pose is captured only when no animation is running, since mid-animation values
        // are already scaled; a running animation is stopped, and the new one starts from the
        // stored rest pose.
        if (this.scalingAnimationCoroutine == null)
        {
            this.defaultPosition = this.rect.anchoredPosition;
            this.defaultScale = this.transform.localScale;
        }
        else
            this.StopCoroutine(this.scalingAnimationCoroutine);
        this.scalingAnimationCoroutine = this.StartCoroutine(this.scaleButton(true));
    }

    public override void OnPointerUp(PointerEventData data)
    {
        base.OnPointerUp(data);
        if (!this.interactable || this.disableScaling)
            return;
        if (this.scalingAnimationCoroutine != null)
            this.StopCoroutine(this.scalingAnimationCoroutine);
        this.scalingAnimationCoroutine = this.StartCoroutine(this.scaleButton(false));
    }

    private IEnumerator scaleButton(bool up)
    {
        // Offset that keeps the grown button centered: pivot x 0 and width 200 give 0.5 × 200 ×
        // -0.05 = -5 at full size.
        float deltaX = (0.5f - this.rect.pivot.x) * this.rect.rect.width * (1f - TitanButton.clickScaleFactor);
        float deltaY = (0.5f - this.rect.pivot.y) * this.rect.rect.height * (1f - TitanButton.clickScaleFactor);
        int ticks = 10;
        // Growing steps i from 1 to 10 and shrinking from 9 back to 0, each step waiting a tenth
        // of clickScaleTime (0.005 s by default).
        int i = !up ? ticks - 1 : 1;
        while (up && i <= ticks || !up && i >= 0)
        {
            this.rect.anchoredPosition = new Vector2(this.defaultPosition.x + deltaX * i / (float) ticks, this.defaultPosition.y + deltaY * i / (float) ticks);
            // At i = 10 the scale is 1.05 times the rest scale.
            this.rect.localScale = this.defaultScale * (1f + (TitanButton.clickScaleFactor - 1f) * (float) i / (float) ticks);
            yield return (object) new WaitForSeconds(TitanButton.clickScaleTime / (float) ticks);
            if (up)
                ++i;
            else
                --i;
        }
        // Cleared so the next press records the rest pose again.
        this.scalingAnimationCoroutine = (Coroutine) null;
    }

    public void SetInteractable(bool interactableIn)
    {
        // The material changes only when the state actually flips and the image has a sprite.
        if (!this.dontChangeImageGrayscale && interactableIn != this.interactable)
        {
            Image component = this.GetComponent<Image>();
            if ((UnityEngine.Object) component != (UnityEngine.Object) null && (UnityEngine.Object) component.sprite != (UnityEngine.Object) null)
                component.material = interactableIn ? (Material) null : BuildUi.Instance.uiGrayscaleMaterial;
        }
        this.interactable = interactableIn;
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        if (this.dontChangeImageGrayscale)
            return;
        Image component = this.GetComponent<Image>();
        if (!((UnityEngine.Object) component != (UnityEngine.Object) null) || !((UnityEngine.Object) component.sprite != (UnityEngine.Object) null))
            return;
        component.material = this.interactable ? (Material) null : BuildUi.Instance.uiGrayscaleMaterial;
    }

    protected override void OnDisable()
    {
        base.OnDisable();
        // Coroutines stop when the object is disabled, so the rest pose is restored here to avoid
        // leaving a button half grown.
        if (Application.isPlaying)
        {
            this.rect.anchoredPosition = this.defaultPosition;
            this.rect.localScale = this.defaultScale;
        }
        if (this.scalingAnimationCoroutine == null)
            return;
        this.StopCoroutine(this.scalingAnimationCoroutine);
        this.scalingAnimationCoroutine = (Coroutine) null;
    }
}
